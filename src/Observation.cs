#nullable enable

using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Collections;

namespace Valsadex;

public partial class Observation
{
	/// <summary>
	/// The observation mode of data-layer queries that take loaded entities whose values may still be null.
	/// </summary>
	public static object PossiblyNull { get; } = nameof( PossiblyNull );

	/// <summary>
	/// The observation mode of data-layer queries that take entities whose values may still be defaulted (not yet set).
	/// </summary>
	public static object PossiblyDefaulted { get; } = nameof( PossiblyDefaulted );

	public abstract class Request
	{
		protected Observation.Request? Previous;

		internal abstract Observation.Request Include( Entity entity );
		internal abstract Task<Observation.Request?> AggregateAsync( Entity entity );

		public Observation Current { get; init; }

		public IEnumerable<Entity> GetObservedEntities()
			=> Current.EnumerateObservations().Select( o => o.Entity );
		
		public IEnumerable<Observation> EnumerateObservations( uint depth = uint.MaxValue )
			=> Current.EnumerateObservations( depth );

		public Request? FindUpwards( Entity entity )
		{
			Observation.Request? request = this;
			while( request != null )
			{
				if (request.Current.Entity == entity)
					return request;

				request = request.Previous;
			}

			return null;
		}

		// collection operations

		internal virtual void CollectValue( IComplex complex, Field field, object value )
			=> Current.CollectValue( complex, field, value );

		internal void CollectChildren( Str identifier, IEnumerable<Entity> children )
			=> Current.CollectNamedValue( identifier, children );
		internal void CollectSingleton( Str identifier, Entity singleton )
			=> Current.CollectNamedValue( identifier, singleton );
		internal void CollectBuiltIn( Str identifier, object value )
			=> Current.CollectNamedValue( identifier, value );
	}

	/// <summary>
	/// This is the most simplistic observation request possible.
	/// It considers every field and every child across all inclusions and the aggregation state.
	/// </summary>
	public class CollectRequest : Request
	{
		public Func<Entity, int, Task<bool>>? AsyncFilter;

		public CollectRequest( Entity entity )
		{
			Current = new Observation { Entity = entity };
		}

		internal CollectRequest( Observation current, Request? previous )
		{
			Current = current;
			Previous = previous;

			AsyncFilter = (previous as CollectRequest)?.AsyncFilter;
		}

		internal override Observation.Request Include( Entity entity )
		{
			return new CollectRequest( Current.Include( entity ), this );
		}

		internal override async Task<Observation.Request?> AggregateAsync( Entity entity )
		{
			if (AsyncFilter != null && !await AsyncFilter( entity, Current.AggregationLevel + 1 ).NoSync())
			{
				return null;
			}

			return new CollectRequest( Current.Aggregate( entity ), this );
		}
	}

	/// <summary>
	/// This observation request is used to collect own, non-calculated, non-hidden fields for the component title replacement.
	/// </summary>
	public class TitleRestriction : Request
	{
		public static BugException Exception => new BugException( $"Only use own, non-calculated, non-hidden, non-password fields for {Keywords.properties.replace}." );

		public static void ObserveField( Entity entity, Field field )
		{
			if (!Fields.TryGetValue( entity.EntityModel, out var observedFields ))
				observedFields = Fields[entity.EntityModel] = new();

			observedFields.Add( field );
		}

		public static bool IsFieldObserved( EntityModel entity, Field field )
			=> Fields.TryGetValue( entity, out var observedFields ) && observedFields.Contains( field );

		static readonly Dictionary<EntityModel, HashSet<Field>> Fields = new();

		public TitleRestriction( Entity entity )
		{
			Current = new Observation { Entity = entity };
		}

		internal override Request Include( Entity entity )
		{
			throw Exception;
		}

		internal override Task<Request?> AggregateAsync( Entity entity )
		{
			throw Exception;
		}

		internal override void CollectValue( IComplex complex, Field field, object value )
		{
			if (complex.FindOwningEntity() != Current.Entity)
				throw Exception;
			if (field.IsHidden)
				throw Exception;
			if (field is TextField t && t.IsPassword)
				throw Exception;

			ObserveField( Current.Entity, field );

			base.CollectValue( complex, field, value );
		}
	}

	/// <summary>
	/// This observation request is used
	/// to collect all inclusions,
	/// to collect only aggregations on the attribute field of a given entity model in the condition,
	/// to capture changes to the result field in the condition when the result is included.
	/// </summary>
	public class SolveForResultRequest : CollectRequest
	{
		public delegate (bool solved, object? valueToSet) TrySolveHandler( object? result );

		Field? solvedField;
		public Field? Field { get => solvedField ?? (Previous as SolveForResultRequest)?.Field; set => solvedField = value; }

		public IComplex? Owner { get; init; }

		public TrySolveHandler? TrySolving { internal get; set; }
		public bool HasSolver => TrySolving != null;
		public bool TrySolve( object? result, out object? valueToSet )
		{
			if (HasSolver && Owner != null && Field != null)
			{
				(var solved, valueToSet) = TrySolving!( result );
				return solved;
			}

			valueToSet = null;
			return false;
		}

		public SolveForResultRequest( Entity entity, IComplex complex ) : base( entity )
		{
			Owner = complex;
		}

		internal override void CollectValue( IComplex complex, Field field, object value )
		{
			base.CollectValue( complex, field, value );

			if (complex == Owner && field == Field)
				TrySolving = result => (true, result);
		}
	}

	/// <summary>
	/// This observation request is used to collect all inclusions and aggregations.
	/// </summary>
	public class SingleAggregationRequest : Request
	{
		private readonly Entity aggregation;
		private readonly int targetCount;
		private int counter;

		public SingleAggregationRequest( Request request, Entity aggregation, int count )
		{
			Current = new Observation { Entity = request.Current.Entity };

			this.aggregation = aggregation;
			this.targetCount = count;
		}

		internal override Request Include( Entity entity )
		{
			return new CollectRequest( Current.Include( entity ), this );
		}

		internal override Task<Request?> AggregateAsync( Entity entity )
		{
			return Task.FromResult<Observation.Request?>(
				entity == aggregation
				&& ++counter == targetCount
				? new CollectRequest( Current.Aggregate( entity ), this )
				: null );
		}
	}

	/// <summary>
	/// A path is an array of complex member fields.
	/// It is used to index values for use in expressions.
	/// </summary>
	private class PathEqualityComparer : IEqualityComparer<Field[]>
	{
		private static PathEqualityComparer? instance;

		public static PathEqualityComparer Instance => instance ?? (instance = new PathEqualityComparer());

		bool IEqualityComparer<Field[]>.Equals( Field[]? x, Field[]? y )
			=> StructuralComparisons.StructuralEqualityComparer.Equals( x, y );
		int IEqualityComparer<Field[]>.GetHashCode( [DisallowNull] Field[] obj )
			=> StructuralComparisons.StructuralEqualityComparer.GetHashCode( obj );
	}

	Dictionary<Field[], object>? values;
	Dictionary<Str, object>? namedValues;
	HashSet<EntityModel>? children;
	HashSet<LinkField>? inbounds;
	List<Observation>? inclusions;
	List<Observation>? aggregations;

	private IEnumerable<Observation> EnumerateObservations( uint depth = uint.MaxValue )
	{
		yield return this;

		if (depth == 0)
			yield break;

		depth--;

		if (inclusions != null)
			foreach (var inclusion in inclusions)
				foreach (var observation in inclusion.EnumerateObservations( depth ))
					yield return observation;

		if (aggregations != null)
			foreach (var aggregation in aggregations)
				foreach (var observation in aggregation.EnumerateObservations( depth ))
					yield return observation;
	}

	public override string ToString()
	{
		StringBuilder builder = new();

		var count = AggregationLevel;
		while (count-- > 0)
			builder.Append( 'σ' );

		builder.Append( InclusionLevel );

		if (Entity != null)
		{
			if (builder.Length > 0)
				builder.Append( ' ' );

			builder.Append( Entity! );
		}

		if (values?.Any() == true)
		{
			if (builder.Length > 0)
				builder.Append( ' ' );

			builder.Append( ValuesAsString );
		}

		return builder.ToString();
	}

	private Observation()
	{
		Master = this;
	}

	public Observation? Parent { get; init; }
	public Observation Master { get; init; }

	public Entity? Entity { get; init; }

	public int AggregationLevel
	{
		get
		{
			if (Parent != null)
				return Parent.AggregationLevel + 1;

			return 0;
		}
	}

	public int InclusionLevel { get; private init; }

	#region attributes

	public IReadOnlyDictionary<Field[], object>? Values => values;

	public IReadOnlyDictionary<Str, object>? NamedValues => namedValues;

	public string ValuesAsString
		=> (values?.Select( kv => $"{string.Join( '.', kv.Key.Select( f => f.Name ) )}:{ExpressionEngine.FormatValue( kv.Value )}" ))
		.Chain( namedValues?.Select( kv => $"{kv.Key}{FormatNamedValue( kv.Value )}" ) )
		.Join( ';' );

	private void CollectValue( IComplex complex, Field field, object value )
	{
		if (field is TextField { IsPassword: true })
			return;

		// complex may not be the owning entity directly, so field should not lose its context
		Field[] path = Entity == null || complex is Entity
			? new[] { field }
			: complex.GetClassPath().Chain( new[] { field } ).ToArray();

		if (path.Any( f => f.IsHidden ))
			return;

		(values ??= new Dictionary<Field[], object>( PathEqualityComparer.Instance ))[path] = value;
	}

	private void CollectNamedValue( Str identifier, object value )
	{
		(namedValues ??= new())[identifier] = value;
	}

	// the observed inclusions of an observed child entity as restricted by the current observation request

	public IEnumerable<EntityModel> Children => (IEnumerable<EntityModel>?)children ?? Array.Empty<EntityModel>();

	internal void CollectChild( EntityModel child )
	{
		(children ??= new()).Add( child );
	}

	// the observed backdoor references of an observed entity as restricted by the current observation request

	public IEnumerable<LinkField> Inbounds => (IEnumerable<LinkField>?)inbounds ?? Array.Empty<LinkField>();

	internal void CollectInbound( LinkField inbound )
	{
		(inbounds ??= new()).Add( inbound );
	}

	// the inclusions of this instance observed as restricted by the current observation request

	public IReadOnlyList<Observation>? Inclusions => inclusions;

	internal Observation Include( Entity entity )
	{
		var inclusion = inclusions?.GetSingleOrDefault( i => i.Entity == entity );
		if (inclusion != null)
			return inclusion;
		
		inclusion = new()
		{
			Parent = Parent,
			Master = Master,
			Entity = entity,
			InclusionLevel = 1 + (Inclusions?.Count ?? 0)
		};
		(inclusions ??= new()).Add( inclusion );
		return inclusion;
	}

	internal Observation GetInclusion( Entity entity )
	{
		return inclusions!.GetSingle( i => i.Entity == entity );
	}

	// the aggregations of this instance as restricted by the current observation request

	public IReadOnlyList<Observation>? Aggregations => aggregations;

	internal Observation Aggregate( Entity entity )
	{
		var aggregation = new Observation { Parent = this, Entity = entity };
		(aggregations ??= new()).Add( aggregation );
		return aggregation;
	}

	internal Observation GetAggregation( Entity entity )
	{
		return aggregations!.GetSingle( a => a.Entity == entity );
	}

	internal static string FormatNamedValue( object value )
		=> value is IEnumerable<Entity> collection
		? $"[{collection.Count()}]"
		: value is Entity
		? "[1]"
		: $":{ExpressionEngine.FormatValue( value )}";
	#endregion
}
