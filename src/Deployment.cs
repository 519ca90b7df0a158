/*
 * Container for a site's areas that also takes part in heartbeats, queuing behaviours that asked
 * to move forward and steppings with scheduled entry times. Both queues are persisted with
 * UpdateAsync when the deployment is as read. Each heartbeat takes one move-forward request and at
 * most one due step, reporting whether either moved. Synthesized targets are dropped from both
 * queues before commit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Valsadex;

[Serializer.SerializeAsObject]
public class Deployment : Container, IEntityCollection, IHeartbeat
{
	[Serializer.Exclude]
	private SiteModel siteModel;
	/// <summary>
	/// First-in-first-out queue of behaviours waiting to move forward, without duplicates.
	/// </summary>
	private List<Link<EntityBehaviour>> pendingMoveForwards;
	/// <summary>
	/// Kept sorted by entry time, earliest first.
	/// </summary>
	private List<(Link<Stepping>, DateTimeOffset)> pendingSteps;

	internal Deployment()
	{ }

	public Deployment( SiteModel siteModel )
	{
		this.siteModel = siteModel;
        Name = siteModel.UnversionedName;
	}

	[ DebuggerBrowsable( DebuggerBrowsableState.Never ) ]
	public SiteModel SiteModel {
		// Resolved lazily as the last site model whose unversioned name equals this deployment's
		// name; Last throws if none matches.
		get => siteModel ??= Transaction.Types.FindItemsAsync<SiteModel>( ".*" ).Await().Last( IsOwnSiteModel );
	}

	public Area this[ string area ] => GetAsync<Area>( area ).Await();

	public Collection this[ string area, string collection ] => this[ area ].GetAsync<Collection>( collection ).Await();

	public IEnumerator<Entity> GetEnumerator() => FindItemsAsync<Entity>( ".*" ).Await().GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

	Entity IEntityCollection.this[ Str identity ] => this.Get( identity );

	internal void RequestMoveForward( EntityBehaviour behaviour )
	{
		pendingMoveForwards ??= new List<Link<EntityBehaviour>>();
		if( !pendingMoveForwards.Any( l => l.LinksTo( behaviour ) ) )
		{
			pendingMoveForwards.Add( Link.To( behaviour ) );
			if( IsAsRead )
				UpdateAsync().Await();
		}
	}

	private async Task<bool> ProcessMoveForwardRequestAsync( ICollection<Item> movedItems )
	{
		if( pendingMoveForwards?.FirstOrDefault() is Link<EntityBehaviour> link )
		{
			// Dequeued before processing; a missing target moves on to the next request, and a
			// failure or missing transaction requeues the behaviour at the end.
			pendingMoveForwards.RemoveAt( 0 );
			var requestingBehaviour = await link.LazyTargetAsync( Transaction ).NoSync();
			if( requestingBehaviour == null )
				return await ProcessMoveForwardRequestAsync( movedItems ).NoSync();
			movedItems.Add( requestingBehaviour );
			if( requestingBehaviour.Transaction != null )
			{
				try
				{
					return await requestingBehaviour.MoveForwardAsync().NoSync();
				}
				catch
				{
					RequestMoveForward( requestingBehaviour );
					throw;
				}
			}
			else
				RequestMoveForward( requestingBehaviour );
		}
		return false;
	}

	internal Task SetPendingStepAsync( Stepping step )
	{
		if( step.Entry is DateTimeOffset stepEntry )
		{
			pendingSteps ??= [];
			pendingSteps.RemoveAll( p => p.Item1.LinksTo( step ) );
			var i = 0;
			// Inserts after every entry at the same or an earlier time, so ties keep arrival
			// order: with entries at 10 and 20, a new 20 goes to index 2.
			while( i < pendingSteps.Count )
				if( pendingSteps[i].Item2 > stepEntry )
					break;
				else
					i++;
			pendingSteps.Insert( i, (Link.To( step ), stepEntry) );
			return IsAsRead ? UpdateAsync() : Task.CompletedTask;
		}
		else
			return ClearPendingStepAsync( step );
	}

	internal Task ClearPendingStepAsync( Stepping step )
	{
		// Persists only when an entry was actually removed and the deployment is as read.
		return (pendingSteps?.RemoveAll( p => p.Item1.LinksTo( step ) ) ?? 0) > 0 && IsAsRead
			? UpdateAsync()
			: Task.CompletedTask;
	}

	protected internal override Task OnPrepareCommitAsync( Item.Operations operation )
	{
		pendingMoveForwards?.RemoveAll( b => b.Target?.IsSynthesized ?? false );
		pendingSteps?.RemoveAll( ps => ps.Item1.Target?.IsSynthesized ?? false );
		return Task.CompletedTask;
	}

	private async Task<bool> ProcessDueStepEntryAsync( ICollection<Item> movedItems )
	{
		// The list is sorted, so the first due entry is at index 0; with none due the default
		// tuple yields a null link.
		var link = pendingSteps?.FirstOrDefault( ps => ps.Item2 <= DateTimeOffset.Now ).Item1;
		if( link != null )
		{
			var dueStep = await link.LazyTargetAsync( Transaction ).NoSync();
			var behaviour = dueStep != null
				? await dueStep.Entity.FindBehaviourAsync().NoSync()
				: null;
			if( behaviour != null )
			{
				movedItems.Add( dueStep );
				return await behaviour.MoveForwardAsync().NoSync();
			}
			// An entry whose step or behaviour is gone is dropped so it cannot block later steps.
			pendingSteps.RemoveAt( 0 );
		}
		return false;
	}

	async Task<bool> IHeartbeat.TriggerHeartbeatAsync( ICollection<Item> beatenItems )
	{
		// The non-short-circuiting | runs both processors on every heartbeat.
		return await ProcessMoveForwardRequestAsync( beatenItems ).NoSync() | await ProcessDueStepEntryAsync( beatenItems ).NoSync();
	}

	public override Task<(bool, bool)> EvaluatePermissionExpressionsAsync( Permissions permissions, Item self )
	{
		// An area's own permission expressions are passed only when checking Instantiate on an
		// area.
		return ContainerImplementation.EvaluatePermissionExpressionsAsync( this, permissions, self,
			((permissions & Permissions.Instantiate) != 0 && self is Area a) ? a.PermissionExpressions : null );
	}

	private bool IsOwnSiteModel( SiteModel model )
	{
		return model.UnversionedName == Name;
	}
}
