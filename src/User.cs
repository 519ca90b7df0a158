using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valsadex
{
    public abstract partial class User : Item
    {
        public enum AuthenticationOutcomes { Unauthenticated, Authenticated, TimeToRenew }

        [Link(LinkScopes.Absolute, typeof(Profile), AbsoluteScope = "Security")]
        private List<Link<Profile>> p = new();

        public abstract Task<AuthenticationOutcomes> AuthenticateAsync(string password = null);

        public List<Link<Profile>> Profiles { get => p; set => p = value; }

        /// <summary>Whether one of the <see cref="Profiles"/> of this user is <paramref name="profile"/>, given as item, handle or name.</summary>
        public bool IsInRole(object profile) => Profiles?.Any(l => profile switch
        {
            Item item => l.LinksTo(item) || (item.IsSaved && l.Handle.Value == item.Handle.Value),
            Handle handle => l.Handle.Value == handle.Value,
            string name => (l.Target ?? l.LazyTargetAsync(Transaction).Await())?.Name == name,
            _ => false,
        }) == true;

        protected internal override Task OnDeleteAsync() {
            throw new NotSupportedException($"Cannot delete {this}. Instead, users can be disabled.");
        }

        protected internal override Task OnUpdateAsync() {
            if (IdentityException is Exception exception) throw exception;
            return Task.CompletedTask;
        }

        private NotSupportedException IdentityException => Identity == ReadItem.Identity ? null
                    : new NotSupportedException($"Cannot change the identity of {ItemType.Caption} '{ReadItem.Identity}'. " +
                        "Instead, users can be disabled.");

        protected internal override void OnCommitUpdate() {
            if (IdentityException is Exception exception) throw exception;
            base.OnCommitUpdate();
        }

        #region IsDisabled
        private bool? d;
        public bool IsDisabled { get => d == true; set => d = value ? true : null; }
        #endregion

        /// <summary>
        /// If this user was an invitee and is later promoted to becoming a <see cref="Member"/>, the invitation alias will be stowed
        /// as item alias with its <see cref="Item.LastSaved"/> set to the <see cref="DateTimeOffset"/> at which this Valsadex user alias was accepted.
        /// </summary>
        /// <returns>The alias Invitee user under which this Member has been set up to access the container, or <c>null</c>.</returns>
        public async Task<Invitee> FindInviteeAsync() 
            => (await FindAliasesAsync().NoSync()).Where(i => i is Invitee).OrderBy(i => i.LastSaved).LastOrDefault() as Invitee;

        protected User() { }
    }
}
