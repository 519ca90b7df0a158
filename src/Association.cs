/*
 * Association entity whose value is a set of links to other entities, its ends. Titles and paths
 * join each visible end's title with '×', wrap nested associations in parentheses, and fall back
 * to the handle when nothing was written. Identity comes from the handles of the multiple ends, or
 * of the first end when none is multiple. Locking, collection-change notification and default
 * scope are passed on to the owning ends, and mandatory ends without an entity are reported as
 * issues.
 */
using System.Collections;
using System.Text;
using static Valsadex.Observation;

namespace Valsadex
{
    public class Association: Entity
    {
        public override String Title
        {
            get
            {
                if (title is not null)
                {
                    return title;
                }

                // The built title is cached only when IsAsRead is set; otherwise it is rebuilt on
                // every access.
                var t = BuildTitle(false);
                if (IsAsRead)
                {
                    title = t;
                }
                return t;
            }
        }

        public override String ShortTitle => BuildShortTitle(false, false).ToString();

        /// <summary>
        /// Joins the visible ends with '×'. In path mode each end contributes its Path with the
        /// first commonPathLength characters cut off, otherwise its ShortTitle. An unset end adds
        /// nothing but still gets a separator, so ends A, unset, C give "A××C".
        /// </summary>
        private StringBuilder BuildShortTitle(Boolean path, Boolean observe, Int32 commonPathLength = 0)
        {
            var shortTitle = new StringBuilder();
            var first = true;

            foreach (var field in AssociationModel.AllEnds.Where(f => !f.IsHidden))
            {
                // Observation is requested only from BuildTitle's non-path call, so each visible
                // end is registered with TitleRestriction.
                if (observe)
                {
                    TitleRestriction.ObserveField(this, field);
                }

                if (!first)
                {
                    shortTitle.Append('×');
                }
                else
                {
                    first = false;
                }

                if (this.SafeGet(field.Name) is Entity item)
                {
                    if (item is Association)
                    {
                        shortTitle.Append('(');
                    }

                    shortTitle.Append
                    (
                        path
                            ? item.Path[commonPathLength..]
                            : item.ShortTitle
                    );

                    if (item is Association)
                    {
                        shortTitle.Append(')');
                    }
                }
            }

            // Empty only when nothing was appended, for example with no visible ends or with a
            // single visible end that holds no entity; the own handle then stands in.
            if (shortTitle.Length == 0)
            {
                shortTitle.Append(Handle.FormatValue());
            }

            return shortTitle;
        }

        /// <summary>
        /// Builds Title (path false) or Path (path true). In path mode it also finds an Area shared
        /// by every set visible end, trims that area's path from each end, and wraps the result in
        /// an Extent prefix.
        /// </summary>
        private String BuildTitle(Boolean path)
        {
            Area? area = null;

            if (path)
            {
                // Starts from this association's own Area; the first set end in a different Area
                // clears it, so no trimming happens.
                area = GetAncestor<Area>();

                foreach (var field in AssociationModel.AllEnds.Where(f => !f.IsHidden))
                {
                    if (this.SafeGet(field.Name) is Entity item
                        && area != item.GetAncestor<Area>())
                    {
                        area = null;
                        break;
                    }
                }
            }

            // With no common area this is 0, so nothing is cut; with an area Path of "Site>Hall"
            // (9 characters) it is 10, which also drops the following '>' and turns
            // "Site>Hall>Pump" into "Pump".
            var commonPathLength = (area is null ? -1 : area.Path.Length) + 1;
            var title = BuildShortTitle(path, !path, commonPathLength);

            // Each extra title field is observed and appended after a '|' separator.
            foreach (var field in EntityModel.ExtraTitleFields)
            {
                TitleRestriction.ObserveField(this, field);
                title.Append('|');
                title.Append(this.FormatTitleFieldAsync(field).Await());
            }

            // Trailing separators are trimmed, so empty extra fields at the end leave nothing
            // behind: "A×B||" becomes "A×B".
            while (title.Length > 0 && title[^1] == '|')
            {
                title.Length -= 1;
            }

            // The path form reads "area path>>rest of Extent:(ends)" when a common area was found,
            // or "Extent:(ends)" when it was not.
            if (path)
            {
                title.Insert(0, $"{(area is not null ? area.Path + ">>" + Extent[commonPathLength..] : Extent)}:(").Append(')');
            }

            return title.ToString();
        }

        /// <summary>
        /// Rebuilt on every access and never cached, unlike Title.
        /// </summary>
        public override String Path => BuildTitle(true);

        /// <summary>
        /// Returns the cached title when there is one. Otherwise it reads raw values from Values
        /// rather than through SafeGet, so an unloaded link target is written as the link's handle
        /// instead of its title.
        /// </summary>
        public override String SyncTitle
        {
            get
            {
                if (title is not null)
                {
                    return title;
                }

                var syncTitle = new StringBuilder();
                var first = true;

                foreach (var @field in AssociationModel.AllEnds.Where(f => !f.IsHidden))
                {
                    if (!first)
                    {
                        syncTitle.Append('×');
                    }
                    else
                    {
                        first = false;
                    }

                    // Only Link values count; any other value contributes nothing, although its
                    // separator has already been written.
                    if (Values.TryGetValue(@field.Name, out var value) && value is Link link)
                    {
                        if (link.Target is Entity item)
                        {
                            if (item is Association)
                            {
                                syncTitle.Append('(');
                            }

                            syncTitle.Append(item.SyncTitle);

                            if (item is Association)
                            {
                                syncTitle.Append(')');
                            }
                        }
                        else
                        {
                            syncTitle.Append(link.Handle.FormatValue());
                        }
                    }
                }

                return syncTitle.Length > 0
                    ? syncTitle.ToString()
                    : Handle.FormatValue();
            }
        }

        public AssociationModel AssociationModel => (AssociationModel)EntityModel;

        /// <summary>
        /// The identifying handles joined by '×'; handles 12 and 40 give "12×40".
        /// </summary>
        public override String Identity => string.Join($"{'×'}", GetIdentifyingHandles());

        /// <summary>
        /// Yields the handle of every multiple end, with 0 for an unset one. When no end is
        /// multiple, it yields only the first end's handle.
        /// </summary>
        internal IEnumerable<UInt32> GetIdentifyingHandles()
        {
            var owning = false;

            foreach (var axis in AssociationModel.AllEnds)
            {
                if (axis.IsMultiple)
                {
                    owning = true;
                    yield return (this.SafeGet(axis.Name) as Item)?.Handle.Value ?? default;
                }
            }

            if (!owning)
            {
                yield return (this.SafeGet(AssociationModel.AllEnds.First().Name) as Item)?.Handle.Value ?? default;
            }
        }

        /// <summary>
        /// Left empty, so a serialized identity sets nothing here; Identity is always derived from
        /// the ends.
        /// </summary>
        protected internal override void IdentityDeserialize(String identity)
        {
        }

        public override void Realize()
        {
            // Only synthesized associations are realized here, and each end item that is set is
            // then realized along with them.
            if (IsSynthesized)
            {
                base.Realize();

                foreach (var field in AssociationModel.AllEnds)
                {
                    if (this.SafeGet(field.Name) is Item item)
                    {
                        item.Realize();
                    }
                }
            }
        }

        /// <summary>
        /// Another entity is in this association's default scope when it is one of the owning ends;
        /// otherwise the base rule decides.
        /// </summary>
        protected override Boolean IsInDefaultScope(Entity other)
        {
            foreach (var axis in AssociationModel.OwningEnds)
            {
                if (this.SafeGet(axis.Name) is Entity entity && entity == other)
                {
                    return true;
                }
            }

            return base.IsInDefaultScope(other);
        }

        protected internal override async Task NotifyCollectionChangedAsync(EntityModel childModel)
        {
            await base.NotifyCollectionChangedAsync(childModel).NoSync();

            // After the base notification, each owning end entity is notified too, so its
            // collections also see the change.
            foreach (var axis in AssociationModel.OwningEnds)
            {
                if ((await this.SafeGetAsync(axis.Name).NoSync()).Item1 is Entity axisItem)
                {
                    await axisItem.NotifyCollectionChangedAsync(childModel).NoSync();
                }
            }
        }

        public override async Task<Boolean> IsLockedAsync()
        {
            // When the model itself is not locked, the association counts as locked as soon as any
            // owning end entity is locked; otherwise the base check decides.
            if (!EntityModel.Locked)
            {
                foreach (var axis in AssociationModel.OwningEnds)
                {
                    if ((await this.SafeGetAsync(axis.Name).NoSync()).Item1 is Entity entity)
                    {
                        if (await entity.IsLockedAsync().NoSync())
                        {
                            return true;
                        }
                    }
                }
            }

            return await base.IsLockedAsync().NoSync();
        }

        protected internal override async Task OnCollectIssuesAsync(ICollection<Issue> issues)
        {
            foreach (var field in AssociationModel.AllEnds)
            {
                // Each mandatory end that does not hold an entity adds a null-value issue before
                // the base issues are collected.
                if (field.IsMandatory && this.SafeGet(field.Name) is not Entity)
                {
                    field.AddNullValueIssue(issues, this);
                }
            }

            await base.OnCollectIssuesAsync(issues).NoSync();
        }
    }
}
