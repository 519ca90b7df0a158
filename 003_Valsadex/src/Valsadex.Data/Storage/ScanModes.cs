using System;

namespace Valsadex
{
}
