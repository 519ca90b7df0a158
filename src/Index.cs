// this hack is enough to get the InitOnly properties to work, which is fine fo me:
#pragma warning disable CS0649 // Field 'XYZ' is never assigned to, and will always have its default value

namespace Valsadex;

/// <summary>
/// Keeps an in-memory tree of item handles keyed by handle Value, with a root node at key 0. Each
/// node points to its first child and next sibling, so children form a singly linked chain. Each
/// node also holds sorted sets of outgoing and incoming link values, which are kept in step with
/// each other. Increment applies one committed transaction at a time and checks it against
/// InSyncWithTx, so the tree only moves forward in order.
/// </summary>
internal class Index
{
    class Node
    {
        internal Handle Handle => this.h;
        Handle h;

        internal uint Type => this.t;
        uint t;

        internal uint Parent => this.p;
        uint p;

        internal uint Sibling => this.s;
        uint s;

        /// <summary>
        /// Children are reached from here and then through each Sibling, until a Sibling of 0.
        /// </summary>
        internal uint FirstChild => this.c;
        uint c;

        internal IEnumerable<Node> GetChildren(IReadOnlyDictionary<uint, Node> nodes)
        {
            if (FirstChild == 0)
                yield break;

            Node child = nodes[FirstChild];
            while (child != null)
            {
                yield return child;
                child = child.Sibling == 0 ? null : nodes[child.Sibling];
            }
        }

        internal IReadOnlyCollection<uint> IncomingLinkCandidates => i ?? (IReadOnlyCollection<uint>)Array.Empty<uint>();
        SortedSet<uint> i;

        internal IReadOnlyCollection<uint> OutgoingLinkCandidates => o ?? (IReadOnlyCollection<uint>)Array.Empty<uint>();
        SortedSet<uint> o;

        internal Node Add(Handle child, Handle childType, Dictionary<uint, Node> nodes)
        {
            // Value 0 is refused because 0 is the root's key and also ends the child and sibling
            // chains.
            if (child.Value == 0)
                throw new ArgumentNullException(nameof(child));

            var result = new Node { h = child, t = childType.Value, p = this.Handle.Value };
            nodes[result.Handle.Value] = result;

            // The new node goes after the last child, so children stay in insertion order; finding
            // the end walks the whole chain.
            if (this.FirstChild == 0)
                this.c = result.Handle.Value;
            else
            {
                Node last = nodes[this.FirstChild];
                while (last.Sibling != 0)
                    last = nodes[last.Sibling];

                last.s = result.Handle.Value;
            }

            return result;
        }

        // Precondition is that all outgoing and incoming links have been cleared.
        internal void Update(uint newTx, Handle type, IEnumerable<uint> outgoingLinkCandidates, IReadOnlyDictionary<uint, Node> nodes)
        {
            // A TxId of 0 keeps the current handle version.
            if (newTx != 0)
                this.h = new Handle(h.Value, newTx);
            this.t = type.Value;

            // Only the difference between the old and new link sets is applied. Each change is
            // mirrored on the target's incoming set when the target is already in nodes, and zero
            // values are dropped from the additions.
            uint[] removedLinkCandidates = OutgoingLinkCandidates.Except(outgoingLinkCandidates).ToArray();
            uint[] addedLinkCandidates = outgoingLinkCandidates.Except(OutgoingLinkCandidates).Where(l => l != 0).ToArray();
            foreach (uint lc in addedLinkCandidates)
            {
                AddOutgoingLink(lc);
                if (nodes.TryGetValue(lc, out Node ln))
                    ln.AddIncomingLink(Handle.Value);
            }

            foreach (uint lc in removedLinkCandidates)
            {
                RemoveOutgoingLink(lc);
                if (nodes.TryGetValue(lc, out Node ln))
                    ln.RemoveIncomingLink(Handle.Value);
            }
        }

        /// <summary>
        /// Takes this node's value out of the incoming sets of its link targets, then unlinks it
        /// from its parent's chain by pointing FirstChild or the previous sibling past it, and
        /// removes it from nodes. Any children it has stay in nodes. If the parent's chain does not
        /// hold it, a BugException is thrown.
        /// </summary>
        internal bool Remove(Dictionary<uint, Node> nodes)
        {
            foreach (uint destination in OutgoingLinkCandidates)
                if (nodes.TryGetValue(destination, out Node c))
                    c.RemoveIncomingLink(this.Handle.Value);

            if (!nodes.TryGetValue(Parent, out Node p))
                return nodes.Remove(Handle.Value);

            if (p.FirstChild == Handle.Value)
            {
                p.c = this.Sibling;
                return nodes.Remove(Handle.Value);
            }

            foreach (Node sibling in p.GetChildren(nodes))
                if (sibling.Sibling == Handle.Value)
                {
                    sibling.s = this.Sibling;
                    return nodes.Remove(Handle.Value);
                }

            throw new BugException($"Index out of wack! Node #{this.Handle.Value} not found under its parent.");
        }

        void AddOutgoingLink(uint destination)
            => (o ?? (o = new SortedSet<uint>())).Add(destination);

        void RemoveOutgoingLink(uint destination)
        {
            o?.Remove(destination);
            // The set is dropped once it is empty, so OutgoingLinkCandidates falls back to an
            // empty array; the -1 keeps a null set from matching 0.
            if ((o?.Count ?? -1) == 0)
                o = null;
        }

        void AddIncomingLink(uint origin)
            => (i ?? (i = new SortedSet<uint>())).Add(origin);

        void RemoveIncomingLink(uint origin)
        {
            i?.Remove(origin);
            if ((i?.Count ?? -1) == 0)
                i = null;
        }

        public override string ToString() => Serializer.Serialize(this);
    }

    /// <summary>
    /// Number of the last transaction applied; it starts at 0 and goes up by one per Increment.
    /// </summary>
    internal uint InSyncWithTx { get; private set; }

    Dictionary<uint, Node> nodes;
    public static Index Create()
    {
        var result = new Index { nodes = new() };
        // The root is a default node with Value 0, so items with parent value 0, or an Item with a
        // null Parent, attach under it.
        result.nodes[0] = new Node();

        return result;
    }

    void Add(StoredItem item)
    {
        nodes[item.Parent.Value].Add(item.Handle, item.Type, nodes);
    }

    void Update(StoredItem item, uint newTx = 0)
    {
        // The outgoing set passed on is the item's link values chained with its type value.
        nodes[item.Handle.Value].Update(newTx, item.Type, item.LinkCandidates.Select(h => h.Value).Chain(item.Type.Value), nodes);
    }

    void Delete(uint handle)
    {
        nodes[handle].Remove(nodes);
    }

    internal void Increment(TxCache tx)
    {
        // Transactions must arrive in TxId order: with InSyncWithTx at 4, only TxId 5 is accepted.
        if (InSyncWithTx != tx.TxId - 1)
            throw new BugException($"Index out of sync! Tx #{tx.TxId - 1} was expected, actual tx # is {InSyncWithTx}.");

        if (tx.Adds != null)
        {
            // All adds are placed before any links are wired, so links between items added in the
            // same transaction find their target nodes. Each parent must already be in nodes when
            // its child is reached here.
            foreach (StoredItem added in tx.Adds.Values)
                Add(added);

            foreach (StoredItem added in tx.Adds.Values)
                Update(added);
        }

        // Updates are stamped with this transaction's id, and deletes come last.
        if (tx.Updates != null)
            foreach (StoredItem updated in tx.Updates.Values)
                Update(updated, tx.TxId);

        if (tx.Deletes != null)
            foreach (uint handle in tx.Deletes)
                Delete(handle);

        InSyncWithTx++;
    }

    void Add(Item item)
    {
        nodes[item.Parent?.Handle.Value ?? 0].Add(item.Handle, item.ItemType.Handle, nodes);
    }

    void Update(Item item, uint newTx = 0)
    {
        nodes[item.Handle.Value].Update(newTx, item.ItemType.Handle, item.Links.Select(l => l.Handle.Value).Chain(item.ItemType.Handle.Value), nodes);
    }

    internal void Increment(Transaction tx)
    {
        if (InSyncWithTx != tx.inSyncWith)
            throw new BugException($"Index out of sync! Tx #{tx.inSyncWith} was expected, actual tx # is {InSyncWithTx}.");

        // Items whose IsSynthesized is true are left out of the tree.
        if (tx.GetAdds(a => !a.IsSynthesized).Any())
        {
            var adds = new List<Item>(tx.GetAdds(a => !a.IsSynthesized));

            int count;
            // Each pass adds the pending items whose parent is already in the tree. For example,
            // with child C listed before its new parent P, the first pass skips C and adds P, and
            // the second adds C and ends with count 0. A pass that adds nothing throws, naming the
            // orphans.
            do
            {
                count = 0;
                int was = adds.Count;

                while (count < adds.Count)
                    if (this.nodes.ContainsKey(adds[count].Parent?.Handle.Value ?? 0))
                    {
                        Add(adds[count]);
                        adds.RemoveAt(count);
                    }
                    else
                        count++;

                if (was == adds.Count)
                    throw new BugException("Items " + string.Join(", ", adds.Select(a => a.ToString())) + " are orphaned.");
            }
            while (count > 0);

            foreach (Item added in tx.GetAdds(a => !a.IsSynthesized))
                Update(added);
        }

        // Updated items get the next transaction number as their TxId, while added items keep the
        // TxId of their own handle.
        uint newTx = this.InSyncWithTx + 1;
        if (tx.Updates != null)
            foreach (Item updated in tx.Updates.Values)
                Update(updated, newTx);

        if (tx.Deletes != null)
            foreach (uint handle in tx.Deletes.Select(i => i.Handle.Value))
                Delete(handle);

        InSyncWithTx = newTx;
    }

    internal Handle GetParentHandle(uint item)
        => !nodes.TryGetValue(item, out Node node) ? Handle.Null : GetHandle(node.Parent);

    internal Handle GetHandle(uint item)
        => !nodes.TryGetValue(item, out Node node) ? Handle.Null : node.Handle;

    internal IEnumerable<uint> GetChildren(uint parent)
        => GetChildHandles(parent).Select(h => h.Value);

    /// <summary>
    /// An empty types array throws instead of matching nothing; the other overload returns all
    /// children.
    /// </summary>
    internal IEnumerable<Handle> GetChildHandles(uint parent, params uint[] types)
        => types.Any()
        ? nodes[parent].GetChildren(nodes).Where(n => types.Contains(n.Type)).Select(n => n.Handle)
        : throw new ArgumentNullException(nameof(types));

    internal IEnumerable<Handle> GetChildHandles(uint parent)
        => nodes[parent].GetChildren(nodes).Select(n => n.Handle);

    internal IEnumerable<uint> GetSiblings(uint item)
        => item == 0
        ? Array.Empty<uint>() // This can/should only be the Root itself
        : GetChildren(nodes[item].Parent).Where(i => i != item);

    internal IEnumerable<Handle> GetSiblingHandles(uint item)
        => GetSiblings(item).Select(GetHandle);

    internal IEnumerable<uint> GetIncomingLinks(uint item)
        => nodes[item].IncomingLinkCandidates;

    internal IEnumerable<Handle> GetIncomingLinkHandles(uint item)
        => GetIncomingLinks(item).Select(GetHandle);

    /// <summary>
    /// depth counts the levels below the children: 0 yields only the children and 1 adds the
    /// grandchildren. At depth 0 the decrement wraps around, but no deeper call is made. The order
    /// is depth-first, with each item before its descendants.
    /// </summary>
    internal IEnumerable<uint> GetDescendants(uint parent, uint depth = uint.MaxValue)
    {
        uint childDepth = depth - 1;
        foreach (uint child in GetChildren(parent))
        {
            yield return child;
            if (depth > 0)
                foreach (uint c in GetDescendants(child, childDepth))
                    yield return c;
        }
    }

    internal IEnumerable<Handle> GetDescendantHandles(uint parent, uint depth = uint.MaxValue)
        => GetDescendants(parent, depth).Select(GetHandle);

    /// <summary>
    /// Yields the children of parent whose type is among types and whose outgoing link values are
    /// all contained in outgoingLinks.
    /// </summary>
    internal IEnumerable<Handle> FindAssociates(uint parent, HashSet<uint> outgoingLinks, uint[] types)
    {
        foreach (uint candidate in GetChildren(parent))
        {
            Node child = nodes[candidate];
            if (types.Contains(child.Type) && outgoingLinks.IsSupersetOf(child.OutgoingLinkCandidates))
                yield return child.Handle;
        }
    }
}
