/*
 * Adds a read-only guard and batched change notification to PropertyNotifier. Every Set made
 * through it throws while IsReadOnly is true. Inside a using block on
 * DelayedPropertyChangeNotification, changed events are collected and raised together when the
 * block is disposed, while changing events still fire immediately.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using static Valsadex.Serializer;

namespace Valsadex.UI;

public abstract class ViewModel: PropertyNotifier{
   protected bool? isReadOnly;
   /// <summary>
   /// An unset flag reads as false. The setter calls the base Set directly, skipping the read-only
   /// check so the flag can still be cleared, and it also notifies IsEditable.
   /// </summary>
   [DebuggerBrowsable(DebuggerBrowsableState.Never)]
   public virtual bool IsReadOnly{get => isReadOnly ?? false; set => base.Set(ref isReadOnly, value, derivedProperties: nameof(IsEditable));}
   [DebuggerBrowsable(DebuggerBrowsableState.Never)]
   public bool IsEditable => !IsReadOnly;
   public virtual bool IsVisible => true;

   protected override bool Set<T>(ref T field, T value, [CallerMemberName] string name = null, params string[] derivedProperties){
      AssertCanSet(name);
      return base.Set(ref field, value, name, derivedProperties);
   }

   protected void AssertCanSet([CallerMemberName] string name = null){
      if(IsReadOnly) throw new InvalidOperationException(name+" is read-only.");
   }

   protected override bool Set<T>(ref T[] field, T[] value, [CallerMemberName] string name = null, params string[] derivedProperties){
      AssertCanSet(name);
      return base.Set(ref field, value, name, derivedProperties);
   }

   /// <summary>
   /// NotifyChanged here resolves to this class's version, so changed events are deferred during a
   /// delayed block while changing events are not.
   /// </summary>
   protected override void DoSet<T>(ref T field, T value, string name, params string[] derivedProperties){
        NotifyChanging(name);
        if(derivedProperties!=null && derivedProperties.Any()) foreach(var each in derivedProperties) NotifyChanging(each);
        field = value;
        NotifyChanged(name);
        if(derivedProperties!=null && derivedProperties.Any()) NotifyChanged(derivedProperties);
    }

   PropertyChangeNotifier delayedNotifier;
   [DebuggerBrowsable(DebuggerBrowsableState.Never)]
   protected IDisposable DelayedPropertyChangeNotification{
      get {
         // Only one batch may be open at a time.
         if(delayedNotifier!=null) throw new NotSupportedException("Cannot nest using (DelayedPropertyChangeNotification) statements.");
         return delayedNotifier = new(this);
      }
   }

   protected void NotifyChanged(params string[] changedPropertyNames){
      if(delayedNotifier==null) base.NotifyChanged(changedPropertyNames);
      else delayedNotifier.Add(changedPropertyNames);
   }

   [Exclude]
   private class PropertyChangeNotifier: IDisposable {
      private readonly ViewModel viewModel;
      private HashSet<string> changedProperties = new();
      internal PropertyChangeNotifier(ViewModel vm) => viewModel = vm;
      /// <summary>
      /// A call with no names switches the batch to a single all-properties notification, and later
      /// names are then ignored.
      /// </summary>
      internal void Add(params string[] changedPropertyNames){
         if(changedProperties!=null){
            if(changedPropertyNames.Any()) {
                foreach (string name in changedPropertyNames)
                {
                    if (!changedProperties.Contains(name))
                    {
                        changedProperties.Add(name);
                    }
                }
            }
            else changedProperties = null;
         }
      }
      void IDisposable.Dispose(){
	 // This is cleared first so the NotifyChanged calls below reach the base class instead of
	 // being queued again.
	 viewModel.delayedNotifier = null;
         if(changedProperties==null) viewModel.NotifyChanged();
         else if(changedProperties.Any()) viewModel.NotifyChanged(changedProperties.ToArray());
	 changedProperties = null;
      }
   }
}
