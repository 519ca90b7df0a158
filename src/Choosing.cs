/*
 * Choice node of a behaviour: its children may try to advance until one does, and from then on
 * only that chosen child may advance. Field c is null before the choice, links to the chosen child
 * after it, and links to this node once that child is deleted. That last state marks the choice as
 * exited, so the next advance deletes this node and reports to its conductor.
 */
namespace Valsadex
{
    public sealed class Choosing: Orchestrating<BehaviourModel.Operation>
    {
        private Link<Orchestrating>? c;

        public override States State
        {
            get
            {
                return c is not null
                    ? !c.LinksTo(this)
                        ? c.Target?.State ?? States.Active/*wait until first step is chosen*/
                        : States.Completed/*phase is exited*/
                    : States.Active/*wait until first step can be chosen*/;
            }
        }

        /// <summary>
        /// A child may advance only when the conductor lets this node advance and either no choice
        /// has been made or the child is the chosen one.
        /// </summary>
        protected internal override Boolean CanChildAdvance(Orchestrating child) => Conductor.CanChildAdvance(this) && (c is null || c.LinksTo(child));

        protected internal override void OnChildAdvancing(Orchestrating child)
        {
            if (!CanChildAdvance(child))
            {
                throw new InvalidOperationException();
            }

            // The first child to start advancing fixes the choice, and the conductor is told that
            // this node is advancing as well.
            c = Link.To(child);
            Conductor.OnChildAdvancing(this);
        }

        protected internal override void OnChildDeleted(Item child)
        {
            if (c?.LinksTo(child) ?? false)
            {
                c = Link.To((Orchestrating)this);
            }
        }

        protected internal override async Task<Boolean> OnAdvanceAsync(Scope scope)
        {
            // The exit case: the chosen child is gone, so this node removes itself, unless already
            // deleted, and hands control back to its conductor.
            if (c?.LinksTo(this) ?? false)
            {
                if (!IsDeleted)
                {
                    await DeleteAsync().NoSync();
                }

                return await Conductor.OnChildAdvancedAsync(this, scope).NoSync();
            }
            else
            {
                var autoCommit = false;

                var children = await FindItemsAsync<Orchestrating>(".*").NoSync();

                foreach (var child in children.ToArray())
                {
                    // The loop stops as soon as a child has been chosen, so the children after it
                    // are never tried in the same pass.
                    if (c is not null)
                    {
                        break;
                    }

                    if (!child.IsDeleted)
                    {
                        if (await child.AdvanceAsync(scope).NoSync())
                        {
                            autoCommit = true;
                        }
                    }
                }

                return autoCommit;
            }
        }
    }
}
