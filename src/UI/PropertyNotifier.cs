/*
 * Base for objects that raise change notifications. Set compares the old and new values and, only
 * when they differ, DoSet raises changing events, assigns the field, and then raises changed
 * events. Each stage fires first for the property and then for any derived properties the caller
 * names.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Valsadex.UI;

public abstract class PropertyNotifier: INotifyPropertyChanging, INotifyPropertyChanged{

   public event PropertyChangingEventHandler PropertyChanging;

   protected internal void NotifyChanging(params string[] propertyNames){
      var handler = PropertyChanging;
      if(handler!=null){
	 // An empty or null name list raises one event with a null property name, which by the
	 // interface convention means all properties changed.
	 if(propertyNames!=null && propertyNames.Any()) foreach(var name in propertyNames) handler(this, new PropertyChangingEventArgs(name));
	 else handler(this, new PropertyChangingEventArgs(null));
      }
   }

   public event PropertyChangedEventHandler PropertyChanged;

   protected internal void NotifyChanged(params string[] propertyNames){
      var handler = PropertyChanged;
      if(handler!=null){
	 if(propertyNames!=null && propertyNames.Any()) foreach(var name in propertyNames) handler(this, new PropertyChangedEventArgs(name));
	 else handler(this, new PropertyChangedEventArgs(null));
      }
   }

   protected virtual bool Set<T>(ref T field, T value, [CallerMemberName] string name = null, params string[] derivedProperties){
      // Returns false and raises nothing when the value is equal under the type's default
      // comparer.
      if(EqualityComparer<T>.Default.Equals(field, value)) return false;
      DoSet(ref field, value, name, derivedProperties);
      return true;
   }

    protected virtual void DoSet<T>(ref T field, T value, string name, params string[] derivedProperties){
        NotifyChanging(name);
        if(derivedProperties!=null && derivedProperties.Any()) NotifyChanging(derivedProperties);
        field = value;
        NotifyChanged(name);
        if(derivedProperties!=null && derivedProperties.Any()) NotifyChanged(derivedProperties);
    }

   protected virtual bool Set<T>(ref T[] field, T[] value, [CallerMemberName] string name = null, params string[] derivedProperties){
      // Arrays compare by content: two nulls are equal, a single null differs, and otherwise
      // elements are compared in order with SequenceEqual.
      if(field==null ? value==null : value!=null && field.SequenceEqual(value)) return false;
      DoSet(ref field, value, name, derivedProperties);
      return true;
   }
}
