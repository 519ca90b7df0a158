/*
 * Runs orchestration steps over behaviour-model nodes. Orchestrating<N> binds to a node through a
 * link and asks its chain of Conductor ancestors whether an advance may run. The base
 * Orchestrating keeps an index that is an entity link, an integer or a string. It allows plain
 * read, create, update and delete requests on children. It also resolves names for expressions.
 * The lookup tries an enclosing indexed execution's index first, then the nearest Stepping
 * ancestor, then an entity field or a built-in lookup.
 */
namespace Valsadex;

public abstract class Orchestrating<N> : Orchestrating where N : BehaviourModel.Node
{
	protected Link<N> nl;

	override public string ToString()
		=> $"{FindAncestor<EntityBehaviour>()}#{nl}{Appendix}";

	public Behaviour Behaviour => GetAncestor<Behaviour>()!;
	public Orchestrating Conductor => GetAncestor<Orchestrating>()!;

#nullable disable
	[System.Diagnostics.DebuggerBrowsable( System.Diagnostics.DebuggerBrowsableState.Never )]
	public N Node
	{
		// The getter blocks on the lazy resolution of the link within the current transaction. The
		// setter only stores a new link.
		get => nl.LazyTargetAsync( Transaction ).Await( default, default );
		set => nl = Link.To( value );
	}
#nullable restore

	/// <summary>
	/// When the conductor chain refuses, this completes with false and OnAdvanceAsync is never
	/// called.
	/// </summary>
	internal override Task<bool> AdvanceAsync( Scope scope )
		=> Conductor.CanChildAdvance( this )
		? OnAdvanceAsync( scope )
		: Task.FromResult( false );

	/// <summary>
	/// Both hooks forward upward with this as the child. The answer comes from the nearest ancestor
	/// that does not forward, and the base default is true.
	/// </summary>
	protected internal override bool CanChildAdvance( Orchestrating child )
		=> Conductor.CanChildAdvance( this );
	protected internal override void OnChildAdvancing( Orchestrating child )
		=> Conductor.OnChildAdvancing( this );
}

public abstract class Orchestrating : AutoSortedItem, IComplexFront
{
	/// <summary>
	/// Only one of these three holds the index at a time, because every branch of the Index setter
	/// clears the other two.
	/// </summary>
	Link<Entity>? ei;
	int? ii;
	string? ti;

	public abstract States State { get; }

	internal abstract Task<bool> AdvanceAsync( Scope scope );
	protected internal abstract Task<bool> OnAdvanceAsync( Scope scope );

	public override Task<Exception?> GetChildPermissionsExceptionAsync( Permissions permissions, Item child )
	{
		// The test is true only when permissions carries a flag outside the four basic ones. Those
		// requests go to the base check, while any mix of the four alone, including none, yields
		// no exception.
		if ((permissions & (Permissions.Read | Permissions.Create | Permissions.Update | Permissions.Delete)) != permissions)
			return base.GetChildPermissionsExceptionAsync( permissions, child );

		return Task.FromResult<Exception?>( null );
	}

	/// <summary>
	/// Relies on the declaration order of States: every value below Aborting counts as in progress.
	/// </summary>
	public bool IsInProgress => State < States.Aborting;

	public Entity? Entity => GetAncestor<Entity>()!;

	/// <summary>
	/// Gets or sets the identification object of an orchestration.
	/// </summary>
	public object? Index
	{
		internal set
		{
			switch (value)
			{
				case Entity entity:
					(ei, ii, ti) = (Link.To( entity ), null, null);
					break;
				case Link<Entity> link:
					(ei, ii, ti) = (link, null, null);
					break;
				case int integer:
					(ei, ii, ti) = (null, integer, null);
					break;
				case string text:
					(ei, ii, ti) = (null, null, text);
					break;
				case null:
					(ei, ii, ti) = (null, null, null);
					break;
				default:
					throw new NotSupportedException( $"Cannot index {this} by {value}" );
			}
		}
		// Reads the entity link first, then the integer, then the text. A link whose target does
		// not resolve yields null, and the other two are null then.
		get => ei?.LazyTargetAsync( Transaction ).Await( null, default ) ?? (object?)ii ?? ti;
	}

	/// <summary>
	/// With an Index of 3, the result is "[3]", which ToString appends after the node link.
	/// </summary>
	protected string? Appendix
		=> Index != null ? $"[{Index}]" : string.Empty;

	protected internal virtual bool CanChildAdvance( Orchestrating child )
		=> true;
	protected internal virtual void OnChildAdvancing( Orchestrating child )
	{
	}
	protected internal virtual Task<bool> OnChildAdvancedAsync( Orchestrating child, Scope scope )
		=> AdvanceAsync( scope );

	public virtual IComplex Owner
		=> Entity!;

	private Orchestrating? FindIndexedExecutionChild( string fieldName )
	{
		// Walks up through Orchestrating parents and returns the first one whose parent is an
		// operation whose node is an IndexedExecution with IndexName equal to fieldName.
		for (var parent = this; parent != null; parent = parent.Parent as Orchestrating)
			if (parent.Parent is Orchestrating<BehaviourModel.Operation> { Node: BehaviourModel.IndexedExecution indexedExecution } && indexedExecution.IndexName == fieldName)
				return parent;
		return null;
	}

	public virtual bool DefinesField( string fieldName )
	{
		if (FindIndexedExecutionChild( fieldName ) != null)
			return true;

		// A Stepping ancestor answers alone whenever one exists, even with false. Without one, an
		// entity field or a built-in lookup decides.
		return FindAncestor<Stepping>()?.DefinesField( fieldName )
			?? (Entity!.EntityModel.FindMemberByName( Entity!.EntityModel, fieldName ) is Field
			|| ExpressionEngine.GetBuiltInLookup( Entity!, fieldName, out _ ));
	}

	/// <summary>
	/// Gets or sets a runtime value for a given name.
	/// By default, this value is initialized with
	/// either the value of the field the operation lives in (when there is any)
	/// or with the value of a child sequence operation
	/// that serves as index for its child loop or indexed execution operation.
	/// </summary>
	public virtual object? this[string fieldName]
	{
		get
		{
			// Each stage falls through on null. A defined but null value is therefore treated as
			// absent, and the next source is tried.
			var value = FindIndexedExecutionChild( fieldName )?.Index;
			if (value == null)
			{
				value = FindAncestor<Stepping>()?[fieldName];
				if (value == null)
				{
					if (Entity!.EntityModel.FindMemberByName( Entity!.EntityModel, fieldName ) is not Field field)
					{
						// Throws only when the name is neither an entity field nor a built-in
						// lookup.
						if (!ExpressionEngine.GetBuiltInLookup( Entity!, fieldName, out value ))
							throw new NotSupportedException( $"{this} does not define '{fieldName}'" );
					}
					else
					{
						value = ((IComplex)Entity!).GetValue( field );
					}
				}
			}

			return value;
		}
		set
		{
			// Writes only entity fields. Indexed-execution and Stepping values cannot be set
			// through the indexer.
			if (Entity!.EntityModel.FindMemberByName( Entity!.EntityModel, fieldName ) is not Field field)
				throw new NotSupportedException( $"{this}.{fieldName} cannot be set" );
			((IComplex)Entity!).SetValue( field, value );
		}
	}
}
