/*
 * Extension helpers that turn complex models into runtime CLR types, find and invoke reflected
 * built-in methods, deploy library and site models into a transaction, refresh instances and
 * complexes through a session, and describe a transaction's pending changes as text. Registered
 * maps are tried before the fixed model-to-type switch, and installation stores the mapped type on
 * every descendant entity or class model that has none yet. Built-in actions, functions and static
 * functions share one lookup that evaluates arguments by parameter name. Site deployment installs
 * the model, builds the deployment with its areas and profiles, sets the admin profile if one is
 * named, and only then initializes the areas.
 */
using Valsadex.Modeling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace Valsadex;

public static class DataExtensions
{
	/// <summary>
	/// Shared by all callers and consulted in registration order, so the first map that returns a
	/// non-null type wins over later ones.
	/// </summary>
	private static readonly List<ComplexTypeMap> complexTypeMaps = [];

	public static void RegisterComplexTypeMap( ComplexTypeMap complexTypeMap ) => complexTypeMaps.Add( complexTypeMap );

	public static Type MapComplexToType( this IComplexModel complex )
	{
		foreach( var map in complexTypeMaps )
		{
			var type = map( complex );
			if( type != null )
				return type;
		}
		// Fallback when no registered map answers; the first matching case wins, and a model
		// matching none throws a SwitchExpressionException.
		return complex switch
		{
			AreaModel => typeof( Area ),
			AssociationModel => typeof( Association ),
			ContainerModel => typeof( ContainerEntity ),
			BlobModel => typeof( BlobEntity ),
			EntityModel => typeof( Entity ),
			ClassModel => typeof( Instance ),
		};
	}

	private const string BuiltInPrefix = "BuiltIn_";
	private const string AsyncPostfix = "_Async";

	/// <summary>
	/// Resolves a public method on the mapped type named prefix + name + postfix, e.g. "Print"
	/// becomes "BuiltIn_Print_Async", and evaluates its arguments.
	/// </summary>
	private static async Task<(MethodInfo, object[])> GetBuiltInMethodAndParameterValuesAsync(
		IComplexModel complex, string name,
		object target, Str args, IComplexFront context, Scope scope, Observation.Request request )
	{
		// Only builtin methods for now
		var method = complex.MapComplexToType().GetMethod( BuiltInPrefix + name + AsyncPostfix );
		if( method == null )
			return default;

		// Collect argument values
		var ( error, values ) = await ExpressionEngine.EvaluateArgumentsAsync( target, args, context, scope, request, method.GetParameters().Select( pi => pi.Name ).ToArray() )
			.NoSync();
		// Values are evaluated against the method's parameter names, so they come back in
		// signature order; an evaluation error returns default, which callers cannot tell apart
		// from a missing method.
		return (error != null) ? default : (method, values);
	}

	/// <summary>
	/// Returns true only when a matching built-in exists and its arguments evaluated; the built-in
	/// must return a Task, which is awaited before returning.
	/// </summary>
	public static async Task<bool> ExecuteBuiltInActionAsync( this IComplex complex, string action,
		Str args, IComplexFront context, Scope scope )
	{
		var ( method, values ) = await GetBuiltInMethodAndParameterValuesAsync( complex.ComplexModel, action, complex, args, context, scope, null )
			.NoSync();
		if( method != null )
		{
			// Invoke c# built-in action
			await ( (Task)method.Invoke( complex, values ) ).NoSync();
			return true;
		}
		return false;
	}

	/// <summary>
	/// Same lookup as actions, but the built-in must return Task&lt;object&gt;; (false, null) means
	/// no built-in or failed arguments.
	/// </summary>
	public static async Task<(bool, object)> CallBuiltInFunctionAsync( this IComplex complex, string function,
		Str args, IComplexFront context, Scope scope, Observation.Request request = null )
	{
		var ( method, values ) = await GetBuiltInMethodAndParameterValuesAsync( complex.ComplexModel, function, complex, args, context, scope, request )
			.NoSync();
		if( method != null )
		{
			// Invoke c# built-in function
			var value = await ( (Task<object>)method.Invoke( complex, values ) ).NoSync();
			return (true, value);
		}
		return default;
	}

	/// <summary>
	/// Arguments are evaluated with no target object, and the method is invoked with the model as
	/// the instance argument, which reflection ignores for static methods.
	/// </summary>
	public static async Task<(bool, object)> CallBuiltInStaticFunctionAsync( this IComplexModel complex, string function,
		Str args, IComplexFront context, Scope scope, Observation.Request request = null )
	{
		var ( method, values ) = await GetBuiltInMethodAndParameterValuesAsync( complex, function, null, args, context, scope, request )
			.NoSync();
		if( method != null )
		{
			// Invoke c# built-in function
			var value = await ( (Task<object>)method.Invoke( complex, values ) ).NoSync();
			return (true, value);
		}
		return default;
	}

	// Deployment

	private static async Task<M> InstallAsync<M>( Transaction destination, M model, Issue.Levels acceptedIssueLevel = Issue.Levels.Information )
		where M : Model
	{
		// Installation may hand back a different model object, so the returned one is traversed
		// and returned.
		model = await model.InstallAsync<M>( destination, acceptedIssueLevel ).NoSync();

		foreach( var item in await model.GetDescendantsAsync().NoSync() )
			switch( item )
			{
				// Perform complex type mapping after model installation and collation
				case EntityModel complexModel when complexModel.EntityType == null:
					// Only fills a missing type, so a type set before installation is kept.
					complexModel.EntityType = complexModel.MapComplexToType();
					break;
				// Checked after the entity case, so an item matching both patterns gets only
				// EntityType.
				case ClassModel instanceModel when instanceModel.RuntimeType == null:
					instanceModel.RuntimeType = instanceModel.MapComplexToType();
					break;
			}

		return model;
	}

	public static Task DeployAsync( this Transaction destination, Model model, Issue.Levels acceptedIssueLevel = Issue.Levels.Information )
	{
		// Dispatches to the typed overloads by runtime type; any other Model kind throws a
		// SwitchExpressionException.
		return model switch
		{
			Library libraryModel => destination.DeployAsync( libraryModel, acceptedIssueLevel ),
			SiteModel siteModel => destination.DeployAsync( siteModel, acceptedIssueLevel ),
		};
	}

	public static Task<Library> DeployAsync( this Transaction destination, Library libraryModel, Issue.Levels acceptedIssueLevel = Issue.Levels.Information )
	{
		return InstallAsync( destination, libraryModel, acceptedIssueLevel );
	}

	public static async Task<Deployment> DeployAsync( this Transaction destination, SiteModel siteModel, Issue.Levels acceptedIssueLevel = Issue.Levels.Information )
	{
		var installedSiteModel = await InstallAsync( destination, siteModel, acceptedIssueLevel ).NoSync();

		var deployment = await destination.Items.AddAsync( new Deployment( installedSiteModel ) ).NoSync();
		// Abstract area models are skipped; each concrete one gets one new area entity in the
		// deployment.
		foreach( var area in (await installedSiteModel.FindAllAreasAsync().NoSync()) )
			if( !area.IsAbstract )
				await deployment.AddAsync( (Area)Entity.New( area ) ).NoSync();
        // Site profiles come first in the list, so they are searched before entity profiles.
        var profiles = (await installedSiteModel.AddProfilesAsync().NoSync()).ToList();

        profiles.AddRange( await installedSiteModel.AddEntityProfilesAsync().NoSync() );

		if( installedSiteModel.AdminProfile != null )
		{
			// Matches the exact name, or a name ending with it right after a separator (&& binds
			// before ||): for "Admin", "Site.Admin" checks index 10-5-1=4, which is '.', and
			// matches, while "SuperAdmin" finds 'r' there and does not.
			var profile = profiles.FirstOrDefault( p => p.Name == installedSiteModel.AdminProfile || p.Name.EndsWith( installedSiteModel.AdminProfile )
				&& p.Name[p.Name.Length - installedSiteModel.AdminProfile.Length - 1] switch { '-' or '.' or ':' or '\\' => true, _ => false } );

			await destination.SetAdminProfileAsync( profile.Name ).NoSync();
		}

		// Runs after all areas and profiles exist, so area initialization can rely on them.
		foreach( var area in await deployment.FindItemsAsync<Area>( ".*" ).NoSync() )
			await area.InitializeAsync().NoSync();

        return deployment;
	}

	public static Task<Deployment> GetDeploymentAsync( this Transaction tx, string unversionedDeploymentId )
	{
		return tx.Items.GetAsync<Deployment>( unversionedDeploymentId );
    }

    public static Task<Deployment> FindDeploymentAsync( this Transaction tx, string unversionedDeploymentId )
    {
		return tx.Items.FindAsync<Deployment>( unversionedDeploymentId );
    }

    public static bool IsDeployed( this Model model )
	{
		// A model counts as deployed only when its direct parent is the transaction's type
		// container.
		return model.Parent == model.Transaction!.Types;
	}

	public static async Task<Instance> RefreshAsync( this Session session, Instance instance )
	{
		// Only owned instances can be refreshed; the instance is re-read by refreshing its owner
		// and reading the owning field again.
		if( instance.Ownership is not Ownership ownership )
			throw new ArgumentException( $"Cannot refresh unowned instance {instance}" );

		// Nested instances recurse up through their owners until an entity; temporary entities are
		// used unchanged instead of being refreshed.
		IComplex owner = ownership.Owner switch
		{
			Entity entity => entity.IsTemporary ? entity : await session.RefreshAsync( entity ).NoSync(),
			Instance parentInstance => await session.RefreshAsync( parentInstance ).NoSync(),
		};
		return (Instance)owner[ownership.FieldName];
	}

	public static async Task<IComplex> RefreshAsync( this Session session, IComplex complex )
	{
		// A null complex passes through as null; any kind other than entity or instance raises
		// BugException.
		return complex switch
		{
			Entity entity => entity.IsTemporary ? entity : await session.RefreshAsync( entity ).NoSync(),
			Instance instance => await session.RefreshAsync( instance ).NoSync(),
			null => null,
			_ => throw new BugException( $"Cannot refresh {complex}" ),
		};
	}

	/// <summary>
	/// Lists entities under Add, Update and Delete headings; saved entities changed only through
	/// non-entity children join the Update list and end with '*'.
	/// </summary>
	public static string GetInfo( this Transaction tx, bool includeValues = false )
	{
        var builder = new StringBuilder();
		var isAdded = tx.GetAdds( (a) => !a.IsSynthesized && a is Entity ).OfType<Entity>();
		var modified = tx.Updates?.Values.OfType<Entity>() ?? [];
		var modifieds = new HashSet<Entity>( modified );
		// Non-entity items touched by the transaction; each one's nearest entity ancestor is
		// treated as modified.
		var modifiedsOfChildren = tx.GetAdds( (a) => !a.IsSynthesized )
			.Chain( tx.Updates?.Values ).Chain( tx.Deletes )
			.Where( i => i is not Entity );
		var modifiedsByChild = new HashSet<Entity>();
		if( modifiedsOfChildren != null && modifiedsOfChildren.Any() )
		{
			foreach( var a in modifiedsOfChildren )
			{
				var modifiedParent = a.FindAncestor<Entity>();
				// The ancestor counts only if it is saved, not added in this transaction and not
				// being deleted.
				if( modifiedParent != null && modifiedParent.IsSaved )
					if( isAdded == null || !isAdded.Contains( modifiedParent ) )
						if( tx.Deletes == null || !tx.Deletes.Contains( modifiedParent ) )
						{
							modifiedsByChild.Add( modifiedParent );
							modifieds.Add( modifiedParent );
						}
			}
		}
		addEntities( "Add:", isAdded );
		addEntities( "Update:", modifieds );
		addEntities( "Delete:", tx.Deletes?.OfType<Entity>() );
		return builder.ToString();

		// Writes nothing, not even the heading, for a null or empty sequence; entries are
		// separated by newlines and the section ends with one.
		StringBuilder addEntities( string operation, IEnumerable<Entity> entities )
		{
			if( entities == null || !entities.Any() )
				return builder;
			builder.AppendLine( operation );
			var first = true;
			foreach( var entity in entities )
			{
				if( first )
					first = false;
				else
					builder.AppendLine();
				// Indents two spaces per entity level below the area: an area gets none, its
				// direct child two.
				for( var ancestor = entity; ancestor is not Area; ancestor = ancestor.FindAncestor<Entity>() )
					builder.Append( "  " );
				builder.Append( entity.EntityModel.Caption );
				// Entities of multiple models add their title so entries of the same caption can
				// be told apart.
				if( entity.EntityModel.IsMultiple )
					builder.Append( $" '{entity.Title}'" );
				if( includeValues )
					builder.Append( ' ' ).Append( entity.FormatFields( true ) );
				if( modifiedsByChild.Contains( entity ) )
					builder.Append( '*' );
			}
			return builder.AppendLine();
		}
	}
}
