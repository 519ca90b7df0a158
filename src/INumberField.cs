/*
 * Exposes settable percent and no-analysis flags, plus whether the field supports analysis.
 */
namespace Valsadex;

public interface INumberField
{
    bool IsPercent { get; set; }
    bool NoAnalysis { get; set; }
    bool SupportsAnalysis { get; }
}
