namespace Valsadex;

using System.Collections;
using Valsadex.Json;
using Valsadex.Modeling;
using System.Collections.Concurrent;
using System.Text;

/// <summary>
/// Extensions for an object with a multifield value that carries the value of an <see cref="Instance"/> or an <see cref="Entity"/>.
/// </summary>
public static class IComplexExtensions
{
  /// <summary>
  /// Returns null or the <see cref="IComplex"/> for convenient chaining.
  /// </summary>
  public static IComplex As(this IComplex complex, Str mixInOrBase) =>
    complex.ComplexModel.As(mixInOrBase) is not null ?
      complex : null;

  /// <summary>
  /// Initializes the specified values for easy object initialization syntax.
  /// </summary>
  public static C InitValues<C>(this C complex, params (string fieldName, object? value)[] values) where C : IComplex
  {
    foreach (var (fieldName, value) in values)
      complex.InitializeValue(complex.ComplexModel.GetField(fieldName), value);
    return complex;
  }

  /// <summary>
  /// Returns the <see cref="Entity"/> that owns this complex value, where <see cref="IComplex.Owner"/> is the value of its
  /// <see cref="Ownership.Owner"/> property, if there is an ownership and it evaluates to an <see cref="Entity"/>.
  /// </summary>
  public static Entity? FindOwningEntity(this IComplex complex)
  {
    while (true)
      if (complex is null)
        return null;
      else if (complex is Entity entity)
        return entity;
      else
        complex = complex.Ownership?.Owner;
  }

  /// <summary>
  /// Returns the display string for the specified Link, Instance, or scalar value.
  /// </summary>
  public static async Task<string> FormatTitleFieldAsync(this IComplex complex, Field field, Link? except = null)
  {
    var (value, _) = await complex.GetValueAsync(field).NoSync();
    if (value is null)
      return string.Empty;
    else if (value is Link link)
    {
      if (except == link)
        return null!;
      else
        await link.LazyTargetAsync(complex.FindOwningEntity()?.Transaction ?? Transaction.Current).NoSync();
    }
    return field.FormatValue(value);
  }

  /// <summary>
  /// Builds a summary string of the summary fields, separated by '|' characters, descending into <see cref="Instance"/> values
  /// and linked <see cref="Entity"/> values up to the specified depth.
  /// </summary>
  public static async Task<string> GetSummaryAsync(
    this IComplex complex, Link? except = null, Field? exceptField = null, StringBuilder? sb = null,
    int maxFields = int.MaxValue, int maxDepth = 3, HashSet<IComplex>? visits = null)
  {
    Entity? entity;
    if ((visits ??= new()).Add(complex) && --maxDepth >= 0)
      if (!(bool)complex.ComplexModel.Summary)
      {
        var isIdField = complex is Instance instance && instance.IsIdOnOwner;
        sb ??= new();
        foreach (var field in complex.ComplexModel.SummaryFields)
          if (field != exceptField)
          {
            if (--maxFields < 0)
              break;
            var (value, defaulted) = await complex.GetValueAsync(field).NoSync();
            if (complex is Entity e && e.EntityModel.IdentityFields.Contains(field))
              isIdField = true;
            if (defaulted && !isIdField)
            {
              if (sb.Length > 0)
                sb.Append('|');
            }
            else if (except is null || except != value as Link)
            {
              if (value is Instance i2)
                await i2.GetSummaryAsync(except, exceptField, sb, 8, maxDepth, visits).NoSync();
              else
              {
                if (sb.Length > 0)
                  sb.Append('|');
                sb.Append(await FormatTitleFieldAsync(complex, field, except).NoSync());
                if (value is Link l &&
                  (entity = await l.LazyTargetAsync(complex.FindOwningEntity()?.Transaction ?? Transaction.Current).NoSync() as Entity) is not null)
                  await entity.GetSummaryAsync(except, exceptField, sb, 5, maxDepth, visits).NoSync();
                entity = null;
              }
            }
          }
        while (sb.Length > 0 && sb[^1] == '|')
          --sb.Length;
        return sb.ToString();
      }
      else
        return (await ExpressionEngine.EvaluateAsync(complex, complex.ComplexModel.Summary, new()).NoSync()).FormatValue();
    return string.Empty;
  }

  /// <summary>
  /// Returns whether or not the complex can be refreshed.
  /// </summary>
  public static bool CanRefresh(this IComplex complex)
  {
    if (!(bool)complex.ComplexModel.OnRefresh)
      return false;
    var entity = complex.FindOwningEntity();
    return entity is null || !entity.IsDeleted;
  }

  /// <summary>
  /// Recalculates the specified <see cref="Annex"/> and all of the loaded <see cref="Entity"/>s immersed in it.
  /// </summary>
  public static async Task<bool> OnRefreshAsync(this IComplex complex, HashSet<IComplex>? refreshed = null)
  {
    var anyOnRefreshExecuted = false;
    var entity = complex.FindOwningEntity();
    if (entity is not null)
    {
      if (entity.IsTemporary || entity.IsDeleted)
        return false;
    }
    var transaction = entity?.Transaction ?? Transaction.Current;
    if (await ExecuteOnRefreshAsync(complex, transaction, refreshed ??= new()).NoSync())
      anyOnRefreshExecuted = true;

    // When complex is an entity, refresh the loaded entities that descend from it or link to it, stopping at already refreshed ones.
    if (complex is Entity e1)
      foreach (var e2 in transaction.GetLoadedItems<Entity>(e2 => e1.IsAnscestor(uint.MaxValue, e2) || e2.Links.Any(link => link.LinksTo(e1))))
        if (await ExecuteOnRefreshAsync(e2, transaction, refreshed).NoSync())
          anyOnRefreshExecuted = true;
    return anyOnRefreshExecuted;
  }

  /// <summary>
  /// Removes entities from a sequence that are a <see cref="IComplex"/> that belongs to a temporary <see cref="Entity"/>.
  /// </summary>
  public static IEnumerable ExceptTemporaryComplexes(this IEnumerable items)
  {
    foreach (var item in items)
      if (item is IComplex complex)
        if (complex.FindOwningEntity()?.IsTemporary ?? false) { }
        else
          yield return item;
      else
        yield return item;
  }

  internal static async Task<bool> ExecuteOnRefreshAsync(IComplex complex, Transaction tx, HashSet<IComplex> refreshed)
  {
    if (!refreshed.Add(complex))
      return false;

    // Execute the tree node and annexes.
    var anyExecuted = false;
    if ((bool)complex.ComplexModel.OnRefresh)
    {
      await ExecutionEngine.ActAsync(complex, complex.ComplexModel.OnRefresh, null, new()).NoSync();
      anyExecuted = true;
    }
    foreach (var f in complex.ComplexModel.AllFields)
    {
      if (f is ClassField)
      {
        // Instance fields are annexes
        var (v, _) = await complex.GetValueAsync(f).NoSync();
        if (v is not Instance annex)
          continue;
        if (!await ExecuteOnRefreshAsync(annex, tx, refreshed).NoSync())
          continue;
        anyExecuted = true;
      }
      else if (f is LinkField)
      {
        var (v, _) = await complex.GetValueAsync(f).NoSync();
        if ((v as Link)?.Target is Entity linkedEntity && linkedEntity.Transaction == tx)
          if (await ExecuteOnRefreshAsync(linkedEntity, tx, refreshed).NoSync())
            anyExecuted = true;
      }
    }
    return anyExecuted;
  }

  #region Set, Overlay, Get, Dereference
  /// <summary>
  /// Returns the value of a field, or the target of a link value, without throwing an exception.
  /// </summary>
  /// <param name="complex">The <see cref="IComplex"/> that owns the field.</param>
  /// <param name="field">The field.</param>
  /// <param name="request">The <see cref="Observation.Request"/>.</param>
  public static object? SafeGet(this IComplex complex, Field field, Observation.Request? request = null) =>
    SafeGetAsync(complex, field.Name, field, request).Await().value;

  /// <summary>
  /// Returns the value of a field, or the target of a link value, without throwing an exception.
  /// </summary>
  /// <param name="complex">The <see cref="IComplex"/> that owns the field.</param>
  /// <param name="fieldName">The field name.</param>
  /// <param name="request">The <see cref="Observation.Request"/>.</param>
  public static object? SafeGet(this IComplex complex, string fieldName, Observation.Request? request = null) =>
    SafeGetAsync(complex, fieldName, null, request).Await().value;

  /// <summary>
  /// Returns the value of a field, or the target of a link value, without throwing an exception.
  /// </summary>
  /// <param name="complex">The <see cref="IComplex"/> that owns the field.</param>
  /// <param name="fieldName">The field name.</param>
  /// <param name="defaulted">
  /// A returned <see cref="bool"/> value that is true if the value returned is the field's initial, default, or inherited value.
  /// </param>
  /// <param name="request">The <see cref="Observation.Request"/>.</param>
  public static object? SafeGet(this IComplex complex, string fieldName, out bool defaulted, Observation.Request? request = null)
  {
    (var value, defaulted) = SafeGetAsync(complex, fieldName, null, request).Await();
    return value;
  }

  /// <summary>
  /// Returns the value of a field, or the target of a link value, without throwing an exception.
  /// </summary>
  /// <param name="complex">The <see cref="IComplex"/> that owns the field.</param>
  /// <param name="field">The field.</param>
  /// <param name="defaulted">
  /// A returned <see cref="bool"/> value that is true if the value returned is the field's initial, default, or inherited value.
  /// </param>
  /// <param name="request">The <see cref="Observation.Request"/>.</param>
  public static object? SafeGet(this IComplex complex, Field field, out bool defaulted, Observation.Request? request = null)
  {
    (var value, defaulted) = SafeGetAsync(complex, field.Name, field, request).Await();
    return value;
  }

  /// <summary>
  /// Returns the value of a field, or the target of a link value, without throwing an exception.
  /// </summary>
  /// <param name="complex">The <see cref="IComplex"/> that owns the field.</param>
  /// <param name="fieldName">The field name.</param>
  /// <param name="request">The <see cref="Observation.Request"/>.</param>
  public static Task<(object? value, bool defaulted)> SafeGetAsync(this IComplex complex, string fieldName, Observation.Request? request = null) =>
    SafeGetAsync(complex, fieldName, null, request);

  /// <summary>
  /// Returns the value of a field, or the target of a link value, without throwing an exception.
  /// </summary>
  /// <param name="complex">The <see cref="IComplex"/> that owns the field.</param>
  /// <param name="field">The field.</param>
  /// <param name="request">The <see cref="Observation.Request"/>.</param>
  public static Task<(object? value, bool defaulted)> SafeGetAsync(this IComplex complex, Field field, Observation.Request? request = null) =>
    SafeGetAsync(complex, field.Name, field, request);

  static async Task<(object? value, bool defaulted)> SafeGetAsync(IComplex complex, string fieldName, Field? field, Observation.Request? request)
  {
    try
    {
      var result = await complex.GetValueAsync(fieldName, field, request).NoSync();

      // Return the target of a link.
      if (result.value is Link link)
        result.value = await link.LazyTargetAsync(complex.FindOwningEntity()?.Transaction ?? Transaction.Current).NoSync();
      return result;
    }
    catch (Exception exception)
    {
      NotificationHub.Debug("Failed to get {0}.{1}".With(complex, field?.Name ?? fieldName), exception.Message);
      return (null, false);
    }
  }

  /// <summary>
  /// Returns the value of a field.
  /// </summary>
  /// <param name="complex">The <see cref="IComplex"/> that owns the field.</param>
  /// <param name="fieldName">The field name.</param>
  /// <returns>The value of the field.</returns>
  public static object? GetValue(this IComplex complex, string fieldName) =>
    complex.GetValueAsync(fieldName).Await().value;

  /// <summary>
  /// Returns the value of a field.
  /// </summary>
  /// <param name="complex">The <see cref="IComplex"/> that owns the field.</param>
  /// <param name="field">The field.</param>
  /// <param name="request">The <see cref="Observation.Request"/>.</param>
  /// <returns>The value of the field.</returns>
  public static object? GetValue(this IComplex complex, Field field, Observation.Request? request = null) =>
    complex.GetValueAsync(field, request).Await().value;

  /// <summary>
  /// Returns the value of a field.
  /// </summary>
  /// <param name="complex">The <see cref="IComplex"/> that owns the field.</param>
  /// <param name="fieldName">The field name.</param>
  /// <param name="defaulted">
  /// A returned <see cref="bool"/> value that is true if the value returned is the field's initial, default, or inherited value.
  /// </param>
  /// <returns>The value of the field.</returns>
  public static object? GetValue(this IComplex complex, string fieldName, out bool defaulted)
  {
    (var value, defaulted) = complex.GetValueAsync(fieldName).Await();
    return value;
  }

  /// <summary>
  /// Returns the value of a field.
  /// </summary>
  /// <param name="complex">The <see cref="IComplex"/> that owns the field.</param>
  /// <param name="field">The field.</param>
  /// <param name="defaulted">
  /// A returned <see cref="bool"/> value that is true if the value returned is the field's initial, default, or inherited value.
  /// </param>
  /// <param name="request">The <see cref="Observation.Request"/>.</param>
  /// <returns>The value of the field.</returns>
  public static object? GetValue(this IComplex complex, Field field, out bool defaulted, Observation.Request? request = null)
  {
    (var value, defaulted) = complex.GetValueAsync(field, request).Await();
    return value;
  }

  /// <summary>
  /// Returns the value of a <see cref="Field"/>. When the value cannot be evaluated because of error prevention rules,
  /// returns <c>null</c>.
  /// </summary>
  /// <param name="complex">The <see cref="IComplex"/> that owns the field.</param>
  /// <param name="fieldName">The name of the field in the <see cref="IComplex.ComplexModel"/>.</param>
  /// <param name="request">The <see cref="Observation.Request"/>.</param>
  public static Task<(object? value, bool defaulted)> GetValueAsync(this IComplex complex, string fieldName, Observation.Request? request = null) =>
    complex.GetValueAsync(fieldName, null, request);

  /// <summary>
  /// Returns the value of a <see cref="Field"/>. When the value cannot be evaluated because of error prevention rules,
  /// returns <c>null</c>.
  /// </summary>
  /// <param name="complex">The <see cref="IComplex"/> that owns the field.</param>
  /// <param name="field">The field.</param>
  /// <param name="request">The <see cref="Observation.Request"/>.</param>
  public static Task<(object? value, bool defaulted)> GetValueAsync(this IComplex complex, Field field, Observation.Request? request = null) =>
    complex.GetValueAsync(field.Name, field, request);

  static async Task<(object? value, bool defaulted)> GetValueAsync(this IComplex complex, string fieldName, Field? field /* optional */, Observation.Request? request = null)
  {
    try
    {
      // Return value, initialized value, evaluated value, or, for a nullable field, first non-null value going up the reflexive relationship.
      if (complex.Values.TryGetValue(fieldName, out var value))
        return (value, false);
      object? initialValue;
      if (complex is Entity entity)
      {
        await entity.UpdateAsync().NoSync(); // If deferring calculated values, calculate this one if it is obsolete.
        if (entity.IsSynthesized)
          entity.Realize();
      }
      if ((field ??= await complex.ComplexModel.GetFieldAsync(fieldName).NoSync()) is null)
        return (null, false);
      var complexField = field.GetComplexField(complex);
      try
      {
        if ((initialValue = await complexField.GetInitialValueAsync(complex).NoSync()) is not null)
          return (await complexField.ValidateAsync(complex, initialValue, null, null).NoSync(), true);
      }
      catch (Exception ex)
      {
        var message = ex.GetTraceString();
        throw new Exception($"Failed to get initial value of {Complex.GetFullFieldName(complex, field)}: {message}", ex);
      }
      // When the field cannot be evaluated because of error prevention rules, return null.
      try
      {
        switch (value = await ExpressionEngine.EvaluateAsync(complex, field.Expression, new(), request).NoSync())
        {
          case NotComputable:
            return (null, false);

          case null:
            return complexField.IsNullable && field.Navigation == Navigation.Reflexive ?
              (await complexField.ValidateAsync(complex, await ReflexiveAncestorsValues().FirstOrDefaultAsync().NoSync(), null, request).NoSync(), true) :
              (null, true);

          default:
            return (await complexField.ValidateAsync(complex, value, null, request).NoSync(), true);
        }

        async IAsyncEnumerable<object> ReflexiveAncestorsValues()
        {
          foreach (var type in field.Class.AllEntities)
            foreach (var ancestor in field.GetReflexiveAncestors(type))
              if (await (await ancestor.ComplexModel.GetFieldAsync(field.Name).NoSync()).GetComplexField(ancestor).GetInitialValueAsync(ancestor).NoSync() is object value)
                yield return value;
        }
      }
      catch (System.Exception exception)
      {
        var message = exception.GetTraceString();
        throw new Exception($"Failed to evaluate {Complex.GetFullFieldName(complex, field)}: {message}", exception);
      }
    }
    catch (System.Exception exception) // Return null instead of throwing an exception from a GetXXX method.
    {
      NotificationHub.Debug("Failed to get {0}.{1}".With(complex, field?.Name ?? fieldName), exception.Message);
      return (null, false);
    }
  }

  static object? Evaluate(IComplex complex, Field field, Func<Field, (IComplexModel? model, Str expression)> getExpression, Observation.Request? request = null) =>
    complex.EvaluateAsync(field, getExpression, null, request).Await();

  /// <summary>
  /// Returns whether a value is assignable to a field.
  /// </summary>
  /// <param name="complex">The <see cref="IComplex"/> that owns the field.</param>
  /// <param name="fieldName">The name of the field in the <see cref="IComplex.ComplexModel"/>.</param>
  /// <param name="value">The value to test.</param>
  public static bool MayAssign(this IComplex complex, string fieldName, object? value) =>
    complex.ComplexModel.GetField(fieldName).MayAssign(value);

  public static bool TryGetValueIteratively(this IComplex complex, out object? value, params string[] fieldPath)
  {
    value = complex;
    foreach (var fieldName in fieldPath)
    {
      complex = value as IComplex;
      if (complex is null)
      {
        value = null;
        return false;
      }
      value = complex.SafeGet(fieldName);
      if (value is null)
        return false;
    }
    return true;
  }

  /// <summary>
  /// Maps and validates something that might be a value in a field to a runtime type value.
  /// </summary>
  /// <param name="field">The field.</param>
  /// <param name="value">The value to validate.</param>
  static object? Validate(Field field, object? value)
  {
    if (field.IsMap)
      throw new NotSupportedException();
    var t = field.ElementType;
    if (field.IsList && value is not null)
    {
      IList? list = null;
      // Validate member values and save valid ones in a List object having the correct element type.
      if (value is IList l)
      {
        for (var i = 0; i < l.Count; i++)
        {
          var v = l[i];
          if (Validate(ref v))
          {
            if (list is null)
            {
              list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(t))!;
              for (var j = 0; j < i; j++)
                list.Add(l[j]);
            }
            list.Add(v);
          }
          else
            list?.Add(v);
        }
        return list ?? value;
      }
      // Validate the singleton value and return it in a List object having the correct element type.
      else
      {
        Validate(ref value);
        list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(t))!;
        list.Add(value);
        return list;
      }
    }
    // Validate and return the singleton value.
    Validate(ref value);
    return value;

    bool Validate(ref object? value)
    {
      if (field is ClassField cf && value is Instance inValue && cf.Class.IsOrInherits(inValue.ClassModel))
        return false;
      return field.ValidateElement(ref value);
    }
  }
  #endregion

  #region Set
  /// <summary>
  /// Directly sets a field that is writable without throwing an exception.
  /// </summary>
  /// <param name="complex">The complex object.</param>
  /// <param name="fieldName">The name of the field being set.</param>
  /// <param name="value">The value to set.</param>
  /// <returns>Whether the value was set.</returns>
  public static bool SetValue(this IComplex complex, string fieldName, object? value) =>
    complex.SetValue(complex.ComplexModel.GetField(fieldName), value);

  /// <summary>
  /// Directly sets a field that is writable and either an <see cref="Instance"/> or a scalar field. Throws an exception
  /// from a <see cref="Link"/> field, which can't be directly set, and from a field that <see cref="Field.IsReadOnly"/>.
  /// </summary>
  /// <param name="complex">The complex object.</param>
  /// <param name="field">The field being set.</param>
  /// <param name="value">The value to set.</param>
  /// <returns>Whether the value was set.</returns>
  /// <exception cref="NotSupportedException">Attempt to set the field fails.</exception>
  public static bool SetValue(this IComplex complex, Field field, object? value)
  {
    if (field.IsReadOnly)
      throw new NotSupportedException($"Cannot set a value for the read-only field {complex}.{field.Name}.");
    return DoSetValue(complex, field, value);
  }

  /// <summary>
  /// Used internally to overlay a field that is writable and either an <see cref="Instance"/> or a scalar field. Throws an exception
  /// from a <see cref="Link"/> field.
  /// </summary>
  /// <param name="complex">The complex object.</param>
  /// <param name="field">The field being set.</param>
  /// <param name="value">The value to set.</param>
  /// <returns>Whether the value was set.</returns>
  internal static bool SetValueInternal(this IComplex complex, Field field, object? value) =>
    DoSetValue(complex, field, value);

  internal static bool InitializeValue(this IComplex complex, Field field, object? value) =>
    DoSetValue(complex, field, value, initializing: true);

  internal static object? PrepareForAssignment(this IComplex newOwner, Field field, object? value) =>
    field is LinkField linkField ?
      (value is Item target ? Link.To(target) : value as Link ?? (value is null ? null : throw null!)) :
    field is ClassField ? (value is Instance instance ? Ownership.Initialize(newOwner, field, instance.Clone()) : value is null ? null : throw null!) :
    value;

  static bool DoSetValue(this IComplex complex, Field field, object? value, bool initializing = false)
  {
    value = PrepareForAssignment(complex, field, value);

    // Set the dependent of a one to one propagating association by solving it for its value for the given result.
    if (!initializing)
      if (field.Propagation is string propagatedFieldName)
      {
        var request = new Observation.SolveForResultRequest(complex as Entity, complex) { Field = complex.ComplexModel.GetField(propagatedFieldName) };
        Evaluate(complex, field, f => new(f.ComplexModel, f.Expression), request);
        if (request.HasSolver && request.TrySolve(Validate(field, value), out var propagatedValue))
        {
          var set = complex.SetValue(propagatedFieldName, propagatedValue);
          if (ExpressionEngine.Compare(value, complex.GetValue(field)) == 0)
            return set;
        }
        throw new ArgumentException($"Cannot propagate '{value}' from {complex}.{field.Name} to {propagatedFieldName} by solving {field.Expression}.");
      }

    // Validate the kind of entity whose link is being assigned.
    if (field is LinkField linkField)
    {
      var target = (value as Link)?.Target ?? value as Item;
      if (target is not null && !(linkField.Entity is AnyModel ? target is Entity : target is Entity e && linkField.Targets(e.EntityModel)))
        throw new ArgumentException($"""Cannot assign {value} to {complex}.{field.Name} because {(target is Entity entity && entity.EntityModel.IsOrInherits(linkField.Entity) ? $"does not mix in {linkField.MixIn}" : $"it is not a(n) {linkField.Entity}")}""");
    }

    // Validate values and remove null values from lists.
    value = Validate(field, value);

    // Clear the value.
    if (value is null)
    {
      if (!complex.Values.TryGetValue(field.Name, out var previousValue))
        return false; // Clearing an already cleared value, which requires no notification.
      if (!initializing)
        complex.OnValueUpdatingAsync(field).Await();
      complex.Values.Remove(field.Name);
      if (!initializing)
        complex.OnValueUpdatedAsync(field, previousValue, null).Await();
    }

    // Set the specified value.
    else
    {
      if (complex.Values.TryGetValue(field.Name, out var previousValue) && (previousValue?.Equals(value) ?? value is null))
        return false; // Setting a set value with the same value, which requires no notification.
      if (!initializing)
        complex.OnValueUpdatingAsync(field).Await();
      complex.Values[field.Name] = value;

      // Set this complex as the owner of annexes, inherited through ownerships.
      Ownership.Initialize(complex, field, value);

      if (!initializing)
        complex.OnValueUpdatedAsync(field, previousValue, value).Await();
    }
    return true;
  }

  static async Task OnValueUpdatingAsync(this IComplex complex, Field _)
  {
    // Freeze the entity (if any) by invoking Update to incorporate in its link members any values set in an enumerative link member copy.
    if (complex.FindOwningEntity() is Entity entity && entity.IsAsRead)
      await entity.UpdateAsync().NoSync();
  }

  /// <summary>
  /// Evaluates the invariant of a complex and returns a value for a field, optionally expressed by a specified value,
  /// that fulfills the invariant.
  /// </summary>
  /// <param name="complex">The complex.</param>
  /// <param name="field">The field, if any, which caused the invariant function violation.</param>
  /// <param name="current">The value of the field, if any, which caused the invariant function violation.</param>
  /// <param name="initialValue">The initial value of the field.</param>
  public static async Task<object?> ExerciseInvariantAsync(this IComplex complex, Field? field = null, object? current = null, object? initialValue = null)
  {
    // If there is no invariant, return the current value.
    if (((Str)complex.ComplexModel.Invariant).IsNullOrWhitespace)
      return current;
    var collectRequest = new Observation.CollectRequest(complex as Entity);
    var satisfied = false;
    try
    {
      satisfied = await complex.IsTrueAsync(m => new(m, m.Invariant), collectRequest).NoSync();
    }
    catch { }

    // If the invariant is violated and the field has no current value that causes the violation, try to set its default value.
    if (!satisfied && current is null && initialValue is not null)
    {
      current = complex[field!] = initialValue;
      satisfied = await complex.IsTrueAsync(m => new(m, m.Invariant), collectRequest).NoSync();
    }

    // If the invariant is still violated, try to set a writable value for each evaluated testable member whose value is not set, in iterative mode.
    if (!satisfied && collectRequest.Current.Values is not null)
    {
      var nonReadonlyFields = complex.ComplexModel.AllFields.Where(p => !p.IsReadOnly);
      var fieldsToTry = collectRequest.Current.Values.Where(v => v.Key.Length == 1 && v.Key[0] != field && nonReadonlyFields.Contains(v.Key[0])).
        Select(v => v.Key[0]).Reverse().ToList();
      if (field is not null && !field.IsReadOnly)
        fieldsToTry.Add(field); // When no others value fulfills the invariant, try to modify the field.
      foreach (var fieldToTry in fieldsToTry)
      {
        var request = new Observation.SolveForResultRequest(complex as Entity, complex) { Field = fieldToTry };
        try { await complex.EvaluateAsync(m => new(m, m.Invariant), request).NoSync(); } catch (Exception ex) { continue; }
        var valueFound = request.HasSolver;
        object? valueToSet = null;
        try { valueFound = valueFound && request.TrySolve(true, out valueToSet); } catch { valueFound = false; }
        if (valueFound)
        {
          // Try to set, and keep the set value iff it fulfils the invariant.
          complex.Values.TryGetValue(fieldToTry.Name, out var oldValue);
          var successfullySet = false;
          try
          {
            if (valueToSet is null)
              complex.Values.Remove(fieldToTry.Name);
            else
              complex.Values[fieldToTry.Name] = Validate(fieldToTry, PrepareForAssignment(complex, fieldToTry, valueToSet));
            successfullySet = await complex.IsTrueAsync(m => new(m, m.Invariant)).NoSync();
          }
          catch { }
          if (successfullySet)
          {
            if (field == fieldToTry)
              current = valueToSet;

            // Notify the value set.
            if (complex.FindOwningEntity() is not Entity owningEntity)
              break;
            await owningEntity.NotifyValueSetAsync(complex, fieldToTry, oldValue, valueToSet).NoSync();
            break; // stop at the first invariant-fulfilling value that we can set
          }
          else
          {
            if (field == fieldToTry)
              current = oldValue;
            if (oldValue is null)
              complex.Values.Remove(fieldToTry.Name);
            else
              complex[fieldToTry] = oldValue; // Restore the previous value.
            oldValue = null;
          }
        }
        valueToSet = null;
      }
    }
    return current;
  }

  static async Task<bool> IsTrueAsync(this IComplex complex, Func<IComplexModel, (IComplexModel? model, Str expression)> expressionGetter, Observation.Request? request = null) =>
    ExpressionEngine.AsBoolean(await complex.EvaluateAsync(expressionGetter, request).NoSync());

  static Task<object?> EvaluateAsync(this IComplex complex, Func<IComplexModel, (IComplexModel? model, Str expression)> expressionGetter, Observation.Request? request = null)
  {
    var (model, expression) = expressionGetter(complex.ComplexModel);
    return ExpressionEngine.EvaluateAsync(complex, expression, null, complex.GetExpressionScope(expressionGetter), request, model);
  }

  static async Task OnValueUpdatedAsync(this IComplex complex, Field field, object? previous, object? current)
  {
    // Let the entity react to the updated value.
    var entity = complex as Entity;
    if (entity is not null)
      await entity.OnValueUpdatedAsync(field).NoSync();

    // Realize the synthesized complex and its synthesized owning entity.
    if (complex.IsSynthesized)
      if (!(entity?.EntityModel.IsDefaulted ?? false) || field is not EndField && entity!.EntityModel.IdentityFieldName != field.Name)
        complex.Realize();
    var owningEntity = complex.FindOwningEntity();
    if (owningEntity?.IsSynthesized ?? false)
      owningEntity.Realize();

    // Enforce the invariant, if any, and notify the value set.
    if ((bool)complex.ComplexModel.Invariant)
    {
      var initialValue = current is null ? await complex.GetInitialValueAsync(field).NoSync() : null;
      current = await complex.ExerciseInvariantAsync(field, current, initialValue).NoSync();
    }
    if (owningEntity is not null)
      await owningEntity.NotifyValueSetAsync(complex, field, previous, current).NoSync();
  }

  /// <summary>
  /// Builds a scope object that redirects each expression element getter for any name to the equivalent element getter
  /// returned by the specified <see cref="expressionGetter"/> from the <see cref="IComplexModel.Base"/> complex model,
  /// if there is one, or a <see cref="Str.Null"/> expression.
  /// </summary>
  /// <param name="complex">The complex object that contains the expression's terms.</param>
  /// <param name="expressionGetter">A function that returns the expression and its source complex model.</param>
  /// <param name="outer">The optional outer scope for this new scope object.</param>
  /// <returns>The new scope object for evaluating the specified expression.</returns>
  public static Scope GetExpressionScope(this IComplex complex, Func<IComplexModel, (IComplexModel? model, Str expression)> expressionGetter, Scope? outer = null) =>
    new Scope(outer).AddBaseExpressionGetter(
      () => complex.ComplexModel.Base is not IComplexModel f ? (null, Str.Null) : expressionGetter(f));

  /// <summary>
  /// Builds a scope object that redirects each expression element getter for any name to the equivalent element getter
  /// returned by the specified <see cref="expressionGetter"/> from the <see cref="Field.Fallback"/> field, if there is one.
  /// </summary>
  /// <typeparam name="F">The class of the field.</typeparam>
  /// <param name="field">The field whose expression's terms have accessors that map to the terms of its fallback.</param>
  /// <param name="expressionGetter">A function that returns the expression and its source complex model.</param>
  /// <param name="outer">The optional outer scope for this new scope object.</param>
  /// <returns>The new scope object for evaluating the specified expression.</returns>
  public static Scope GetExpressionScope<F>(this F field, Func<F, (IComplexModel? model, Str expression)> expressionGetter, Scope? outer = null) where F: Field =>
    new Scope(outer).AddBaseExpressionGetter(
      () => field.Fallback is not F f ? (null, Str.Null) : expressionGetter(f));

  /// <summary>
  /// Returns the initial value of a field, evaluated from its default initialization or its initialization expression.
  /// Returns null if the field is not <see cref="Field.DefinesDefaultValue"/>, has an <see cref="Field.Expression"/> or a
  /// <see cref="Field.Default"/>, or belongs to an entity whose model is defaulted.
  /// </summary>
  public static async Task<object?> GetInitialValueAsync(this IComplex complex, Field field, IComplexFront? context = null)
  {
    if (!field.DefinesDefaultValue || (bool)field.Expression || (bool)field.Default)
      return null;
    if (complex.FindOwningEntity()?.EntityModel.IsDefaulted ?? false)
      return null;
    if (!(bool)field.Initialization && field.DefaultInitialization is Expr defaultInitialization)
      return await ExpressionEngine.EvaluateAsync(complex, defaultInitialization, context, new()).NoSync();
    return (bool)field.Initialization ? await complex.EvaluateAsync(field, f => new(f.ComplexModel, f.Initialization), context).NoSync() : null;
  }

  static Task<object?> EvaluateAsync(this IComplex complex, Field field, Func<Field, (IComplexModel? model, Str expression)> getExpression, IComplexFront? context = null, Observation.Request? request = null)
  {
    var (model, expression) = getExpression(field);
    return ExpressionEngine.EvaluateAsync(complex, expression, context ?? ExpressionEngine.GetFront(complex), field.GetExpressionScope(getExpression), request, model);
  }

  public static async Task<C> InitializeFieldsAsync<C>(this C complex, IComplexFront? context = null) where C : IComplex
  {
    // Initialize each field that has no value with its initial value, if any.
    foreach (var field in complex.ComplexModel.AllFields)
      if (!complex.HasValue(field.Name))
      {
        var initialValue = await complex.GetInitialValueAsync(field, context).NoSync();
        if (initialValue is not null)
          complex.InitializeValue(field, initialValue);
      }
    return complex;
  }
  #endregion

  #region Filters
  public static bool IsMatch(this IComplex complex, params FilterMember[] values)
  {
    var model = complex.ComplexModel;
    foreach (var (name, _, value) in values)
      if (model.FindMemberByName(model, name) is Field field)
      {
        var fieldValue = complex.SafeGet(field);
        bool result;
        if (fieldValue is Link fieldLink)
          result = value is Item item ? fieldLink.LinksTo(item) : (value is Link link ? fieldLink == link : false);
        else if (fieldValue is Item fieldTarget)
          result = value is Item item ? fieldTarget == item : (value is Link link ? link.LinksTo(fieldTarget) : false);
        else
          result = ExpressionEngine.Compare(fieldValue, value) is int comparison ? comparison == 0 : fieldValue?.Equals(value) ?? value is null;
        if (!result)
          return false;
      }
      else
        return false;
    return true;
  }

  public static void SetValues(this IComplex complex, params FilterMember[] values)
  {
    var model = complex.ComplexModel;
    foreach (var (name, _, value) in values)
    {
      var field = model.GetField(name);
      if ((bool)field.Expression && field.Propagation is null) // can't solve for value
        throw new ArgumentException($"Cannot set {name} on {complex}");
      complex.SetValueInternal(field, value);
    }
  }

  public static void InitValues(this IComplex complex, params FilterMember[] values)
  {
    var model = complex.ComplexModel;
    foreach (var (name, _, value) in values)
    {
      var field = model.GetField(name);
      if (!(bool)field.Expression)
        complex.InitializeValue(field, value);
    }
  }

  public static IEnumerable<Field> GetClassPath(this IComplex complex)
  {
    var stack = new Stack<Field>();
    while (true)
      if (complex is Instance instance &&
        instance.Ownership is Ownership o)
      {
        complex = o.Owner;
        stack.Push((ClassField)complex.ComplexModel.GetField(o.FieldName));
      }
      else
        break;
    return stack;
  }

  public static bool IsA(this Item item, IComplexModel model) =>
    item is IComplex complex && IsA(complex, model);

  public static bool IsA(this IComplex complex, IComplexModel model) =>
    IsOneOf(complex, new[] { model });

  public static bool IsOneOf(this IComplex complex, params IComplexModel[] models) =>
    IsOneOf(complex, (IEnumerable<IComplexModel>)models);

  public static bool IsOneOf(this IComplex complex, IEnumerable<IComplexModel> models) =>
    complex.ComplexModel.IsOneOf(models);
  #endregion

  public static bool MayEdit(this IComplex complex) =>
    complex.FindOwningEntity().CanBeEdited;

  public static async Task<bool> IsLockedAsync(this IComplex complex, Field field) =>
    (bool)field.Locked && await ExpressionEngine.IsTrueAsync(complex, field.Locked, new()).NoSync() ||
      complex.FindOwningEntity() is Entity e && await e.IsLockedAsync().NoSync();

  public static async Task<bool> IsHiddenAsync(this IComplex complex) => complex switch
  {
    Entity entity => !entity.CanBeViewed || (bool)entity.EntityModel.Hidden &&
      await ExpressionEngine.IsTrueAsync(entity, entity.EntityModel.Hidden, new()).NoSync(),
    Instance instance => instance.Ownership?.Owner is IComplex owner &&
      await owner.IsHiddenAsync(instance.Ownership.Value.GetField()).NoSync(),
    _ => false
  };

  public static async Task<bool> IsHiddenAsync(this IComplex complex, Field field) =>
    field.IsHidden || await complex.IsHiddenAsync().NoSync() ||
      (bool)field.Hidden && await ExpressionEngine.IsTrueAsync(complex, field.Hidden, new()).NoSync();

  public static async Task<bool> IsHiddenAsync(this IComplex complex, ActionModel action) =>
     await complex.IsHiddenAsync().NoSync() ||
      (bool)action.Hidden && await ExpressionEngine.IsTrueAsync(complex, action.Hidden, new()).NoSync();

  public static async Task<bool> IsReadOnlyAsync(this IComplex complex) => complex switch
  {
    Entity entity => await entity.IsLockedAsync().NoSync() || await entity.IsReadOnlyAsync().NoSync(),
    Instance instance => instance.Ownership?.Owner is IComplex e && await e.IsReadOnlyAsync(instance.Ownership.Value.GetField()).NoSync() ||
      (bool)complex.ComplexModel.ReadOnly && await ExpressionEngine.IsTrueAsync(complex, complex.ComplexModel.ReadOnly, new()).NoSync(),
    _ => false
  };

  public static async Task<bool> IsReadOnlyAsync(this IComplex complex, Field field) =>
    field.IsReadOnly || !(bool)field.ReadOnly && (await complex.IsReadOnlyAsync().NoSync() ||
      (field is ClassField classField && (bool)classField.Class.ReadOnly && await ExpressionEngine.IsTrueAsync(classField.Class, classField.Class.ReadOnly, (IComplexFront?)null, new()).NoSync())) ||
      (bool)field.ReadOnly && await ExpressionEngine.IsTrueAsync(complex, field.ReadOnly, new()).NoSync();

  public static bool HasValue(this IComplex complex, string fieldName) => complex.Values.ContainsKey(fieldName);

  #region Serialization
  /// <summary>
  /// Sets a field's value from its serialization, or clears it when the serialization is null.
  /// </summary>
  /// <param name="complex">The complex object.</param>
  /// <param name="fieldName">The name of the field being set.</param>
  /// <param name="serialization">The value to set.</param>
  public static void DeserializeValue(this IComplex complex, string fieldName, string? serialization)
  {
    if (serialization is null)
    {
      complex.Values.Remove(fieldName);
      return;
    }
    var field = complex.ComplexModel.GetField(fieldName);
    if (field is ClassField classField)
    {
      Instance.Push(classField.Class);
      object value;
      try { value = Serializer.Deserialize(field.RuntimeType, serialization)!; }
      finally { Instance.Pop(); }
      // Report what could not be read into the instance as invalid values of this field of the complex (as ValidateData reads them).
      if (Serializer.InvalidValueCapturer.IsCapturing && Serializer.InvalidValueCapturer.Captures.Remove(value, out var invalids))
        foreach (var invalid in invalids)
          Serializer.InvalidValueCapturer.Capture(complex, invalid with { MemberName = fieldName + "." + invalid.MemberName });
      complex.Values[fieldName] = Ownership.Initialize(complex, field, value);
    }
    else
      complex.Values[fieldName] = Serializer.Deserialize(field.RuntimeType, serialization);
  }

  public static string? SerializeValue(this IComplex complex, string fieldName) => Serializer.Serialize(complex.GetValue(fieldName));
  #endregion

  #region JSON
  public static JsonObject ToJson(this IComplex complex)
  {
    var json = new JsonObject();
    if (complex.ComplexModel.JsonModelFieldName is not null)
      json.Add((complex.ComplexModel.JsonModelFieldName, new JsonText(complex.ComplexModel.JsonModelFieldValue)));
    foreach (var (key, v) in complex.Values)
      json.Add((key, v is IComplex complex2 ? complex2.ToJson() : JsonValue.ToJson(v)));
    return json;
  }

  public static void SetFromJson(this IComplex complex, JsonObject jsonObject)
  {
    var m = complex.ComplexModel;
    foreach (var (name, value) in jsonObject.Properties)
      if (name == m.JsonModelFieldName)
      {
        if ((string)value != m.JsonModelFieldValue)
          throw new ArgumentException($"Wrong json model: '{value}'; should be '{m.JsonModelFieldValue}'.");
      }
      else
      {
        var field = m.GetField(name);
        if (field is ClassField classField)
        {
          var instance = Instance.CreateForCloningAsync((Ownership)(complex, field.Name), classField.Class).Await()!;
          instance.SetFromJson(value.Object);
          complex.SetValue(name, instance);
        }
        else
          complex.SetValue(name, value.FromJson(field.RuntimeType));
      }
  }
  #endregion

  #region Miscellaneous
  /// <summary>
  /// Returns the value of the field as an <see cref="Instance"/>. To throw an exception if it is null or has a different
  /// type, use reference field suppression like this: <c>complex.GetInstance(fieldName)!</c>. Reference suppression is a
  /// a C# language feature that disables static analysis checking of reference nullability. Also, the compiler declares
  /// that the specified field must be non-null after the suppressed operation in local scope only, as described here:
  /// https://docs.microsoft.com/en-us/dotnet/csharp/language-reference/proposals/csharp-8.0/nullable-reference-types#the-suppression-operator
  /// </summary>
  /// <param name="complex">The <see cref="IComplex"/> that owns the field.</param>
  /// <param name="fieldName">The name of the field.</param>
  public static Instance? GetInstance(this IComplex complex, string fieldName) => (Instance?)complex.SafeGet(fieldName);

  /// <summary>
  /// Formats the values of the non-identity fields, separated by '|' characters, showing a set boolean field by its caption.
  /// </summary>
  /// <param name="complex">The complex object.</param>
  /// <param name="onlyPersistedValues">Whether to leave out calculated fields that have no set value.</param>
  public static string FormatFields(this IComplex complex, bool onlyPersistedValues = false)
  {
    var sb = new StringBuilder();
    var identityFields = complex.ComplexModel is EntityModel entityModel ? entityModel.IdentityFields : Array.Empty<Field>();
    var first = true;
    foreach (var field in complex.ComplexModel.AllFields)
    {
      if (identityFields.Contains(field))
        continue;
      if (!complex.HasValue(field.Name) && (!(bool)field.Expression || onlyPersistedValues))
        continue;
      var value = complex.SafeGet(field);
      if (field is BooleanField && value is not true)
        continue;
      if (value is null)
        continue;
      if (first)
        first = false;
      else
        sb.Append('|');
      if (field is BooleanField)
        sb.Append(field.Caption);
      else if (field is LinkField linkField && value is Entity entity)
      {
        sb.Append(entity.Title);
        if (linkField.Entity != entity.EntityModel)
          sb.Append(entity.EntityModel.CaptionSuffix);
      }
      else
        sb.Append(field.FormatValue(value));
    }
    return first ? string.Empty : sb.ToString();
  }

  public static O Clone<O>(this O complex, O clone) where O: IComplex
  {
    // Copy called instance's members to the cloned instance.
    foreach (var (name, v) in complex.Values)
      if (v is not null)
      {
        object? value;
        if (ExpressionEngine.IsEnumerable(v, out var enumerable))
        {
          if (enumerable is IDictionary)
          {
            var dictionary = (IDictionary)Activator.CreateInstance(v.GetType())!;
            foreach (DictionaryEntry entry in (IDictionary)v)
              dictionary.Add(CloneScalar(entry.Key)!, CloneScalar(entry.Value));
            value = dictionary;
          }
          else
          {
            var list = (IList)Activator.CreateInstance(v.GetType())!;
            foreach (var element in (IList)v)
              list.Add(CloneScalar(element));
            value = list;
          }
        }
        else
          value = CloneScalar(v);
        clone.Values[name] = value;
      }
    return clone;

    static object? CloneScalar(object? scalar) => scalar is Instance instance ? instance.Clone() : scalar;
  }

  /// <summary>
  /// Builds strings for the title and summary of this entity.
  /// </summary>
  public static async Task<(string? caption, string? twinTitle)> FormatAsync(this IComplex complex, Link? except = null)
  {
    if (complex is Entity entity && entity.EntityModel.IsMultiple)
      return new(entity.FullTitle, await entity.GetSummaryAsync(except).NoSync());
    var caption = await complex.GetSummaryAsync(except).NoSync();
    return new(caption, null);
  }

  /// <summary>
  /// Returns the links held by the complex and, recursively, by the complexes and collections among its values.
  /// </summary>
  /// <param name="complex">The complex whose links are returned.</param>
  public static IEnumerable<Link> GetLinksRecursively(this IComplex complex)
  {
    List<Link> Recurse(IComplex o, List<Link> links)
    {
      foreach (var value in o.Values.Values)
        if (value is Link link)
          links.Add(link);
        else if (value is IComplex ic)
          Recurse(ic, links);
        else if (value is IEnumerable e)
          foreach (var e2 in e)
            if (e2 is Link link2)
              links.Add(link2);
            else if (e2 is IComplex ic2)
              Recurse(ic2, links);
      return links;
    }
    return Recurse(complex, new());
  }

  public static async Task<(Item parent, EntityModel[] modeledTypes)[]> GetCollectionsAsync(this IComplex complex, LinkField link, params FilterMember[] presets)
  {
    // Populate the parent entities that contain the objects being looked for.
    var modeledTargets = link.Entity.SelfAndAllDerivedEntities.Where(em => !em.IsAbstract);
    var modeledParentTypes = modeledTargets.Select(t => (EntityModel)t.Parent!).Distinct().ToArray();
    for (var i = 0; i < modeledParentTypes.Length; ++i) // Synthesize the modeled potential parents, and their potential parents, recursively up to root.
      await Synthesize(link.Transaction, modeledParentTypes[i]).NoSync();
    var parents = (await link.Transaction.Items.FindItemsAsync(".*", 0, modeledParentTypes).NoSync()).ToArray();

    // Perform ancestor navigation steps
    if (complex is Item item && link.Ancestor is not null)
    {
      Item[] ancestors;
      var ancestorValue = await item.EvaluateAsync(link.Ancestor).NoSync();
      if (ancestorValue is Item ancestor)
        ancestors = new[] { ancestor };
      else if (ancestorValue is IEnumerable<Item> items)
        ancestors = items.ToArray();
      else ancestors = Array.Empty<Item>();
      for (var i = 0; i < parents.Length; ++i)
        if (!ancestors.Any(a => a == parents[i] || a.IsAnscestor(uint.MaxValue, parents[i])))
          parents[i] = null!;
    }

    // Map each parent item to the modeled types of its child entities.
    var containments = new Dictionary<Item, List<EntityModel>>();
    foreach (var parent in parents.Where(p => p is not null))
    {
      var containedModeledTypes = (await parent.ItemType.FindItemsAsync<EntityModel>(".*", 1, null).NoSync()).Where(eml => modeledTargets.Contains(eml));
      if (containments.TryGetValue(parent, out var l))
        l.AddRange(containedModeledTypes);
      else
        containments.Add(parent, containedModeledTypes.ToList());
    }

    // Build dictionary of child items (actually the parent item of child entities) mapped to types of child entities.
    var collections = new Dictionary<Item, HashSet<EntityModel>>();
    foreach (var containment in containments)
      foreach (var entityModel in containment.Value)
      {
        var container = entityModel.IsMultiple ? await containment.Key.GetAsync(entityModel.CollectionName).NoSync() : containment.Key;
        if (collections.TryGetValue(container, out var c))
          c.Add(entityModel);
        else
          collections.Add(container, new(new[] { entityModel }));
        if (await container.GetChildPermissionsExceptionAsync(Permissions.Create).NoSync() is null) // Create potential objects that will be included.
          if (containment.Key is Entity parentEntity)
            await parentEntity.SynthesizeChildAsync(entityModel, presets: presets).NoSync();
      }
    return collections.Select(p => (p.Key, p.Value.ToArray())).ToArray();

    static async Task Synthesize(Transaction tx, EntityModel parentType)
    {
      if (parentType is not (ContainerModel or AssociationModel) && parentType.ParentModel is EntityModel grandParentModel)
      {
        await Synthesize(tx, grandParentModel).NoSync();
        foreach (var parent in await tx.Items.FindItemsAsync<Entity>(".*", 0, new EntityModel[] { grandParentModel }).NoSync())
          await parent.SynthesizeChildAsync(parentType, presets: Array.Empty<FilterMember>()).NoSync();
      }
    }
  }

  public static async Task<IEnumerable<Entity>> GetPossibleLinkTargetsAsync(
    this IComplex complex, LinkField link, FilterMember[] presets, Func<Entity, Task<bool>> includeAsync)
  {
    var entities = new List<Entity>();
    foreach (var (parent, models) in await complex.GetCollectionsAsync(link, presets).NoSync())
    {
      if (parent is Collection collection)
        await collection.SynthesizeEntitiesAsync().NoSync();
      foreach (var entity in await parent.FindItemsAsync<Entity>(".*", 1, models).NoSync())
        if (await includeAsync(entity).NoSync())
          entities.Add(entity);
    }
    return entities;
  }
  #endregion

  #region Stepwise filtering and ordering
  public static async Task OnCollectIssuesRecursivelyAsync(this IComplex complex, ICollection<Issue> issues)
  {
    foreach (var f in complex.ComplexModel.AllFields)
      if (!((f is LinkField p && p.Inverse is not null) || f.IsReadOnly || f is DateTimeField { AutoTimestamp: not null }))
      {
        // Timestamp, read-only, and inverse fields aren't collected, since they are assigned automatically.
        await complex.CollectFieldIssuesAsync(issues, f, (await complex.GetValueAsync(f).NoSync()).value).NoSync();
      }
  }

  public static async Task CollectFieldIssuesAsync(this IComplex complex, ICollection<Issue> issues, Field field, object? value)
  {
    async Task NavigateIssues(LinkField linkField, ICollection<Issue> issues, Link link, FilterMember[] filter)
    {
      link = (Link)(await linkField.MergeLinkAsync(linkField.Class, link, filter).NoSync())!;
      if (Issues.GetIssues(complex)?.FirstOrDefault(i => i.Item == link.Target && i.Member == nameof(Entity.IsDeleted)) is Issue issue)
        issues.Add(issue);
    }

    if (value is null && !(bool)field.Required)
      return;
    if (Issues.GetIssues(complex) is not null)
      foreach (var issue in complex.GetCachedMemberIssues(field.Name))
        issues.Add(issue);
    else if (await field.GetValueValidationAsync(complex, null) is Issue issue)
      issues.Add(issue);

    // Collect field uniqueness issues for the field that matches the identity constraint.
    if ((bool)complex.ComplexModel.Identity && complex.ComplexModel.Identity.ContainsField(field.Name) &&
        await complex.GetFieldUniquenessFailureAsync() is Issue uniquenessFailure && uniquenessFailure.Member == field.Name)
      issues.Add(new($"""The {complex.ComplexModel} must be key-wise {complex.ComplexModel.Identity}, so this value duplicates that of another link member defined in a meta-model intersecting this one.""", Severity.Error));

    // Collect link issues about the linked target.
    if (field is LinkField linkField)
    {
      // Collect the issues of the inverse links held by loaded partners.
      if (complex.FindOwningEntity() is Entity owner && value is Link valueLink1 && valueLink1.Target is Entity partner && !(partner.Transaction == owner.Transaction && partner.Handle.Value == owner.Handle.Value))
        foreach (var p in owner.Transaction.Items.GetLoaded(Observation.PossiblyNull, (uint)AllQuantifier.Instance, partner))
          foreach (var (curLinkField, curLink) in p.GetLinks())
            if (curLink == partner && curLinkField.Inverse == linkField && curLink.TryGetValue(owner, out var linkMap))
              await NavigateIssues(curLinkField, issues, curLink, linkMap.Filter).NoSync();
      IEnumerable<Link> links = value is null ? new[] { linkField.CreateLink() } : (value is Link l ? new[] { l } : throw new System.Diagnostics.UnreachableException());
      if (linkField.IsEnd)
      {
        // Project link solutions into a tail identity field to get issues about links that refer to possible duplicated identities, including link to self.
        var filters = links.Select(link => linkField.Identity!.GetFilter(new[] { link })!).Concat(new[] { new Filter(FilterOperator.Any, filters: linkField.Filter) }).ToArray();
        var solveLinks = await (complex.FindOwningEntity()?.Transaction ?? Transaction.Current).Items.ChooseLinksOfAllMultiplesAsync(new[] { linkField.Entity }, linkField.Identity!, filters, Observation.PossiblyDefaulted, true).NoSync();
        if (solveLinks is not null)
          links = links.Concat(solveLinks.Select(Link.To)).Distinct();
        var link = links.First();
        await NavigateIssues(linkField, issues, link, link.Filter).NoSync();
        if (solveLinks is not null)
          foreach (var link2 in links.Skip(1))
            issues.Add(link2.Target == link.Target ? new($"""This choice from {linkField.Entity} is not key-wise "{linkField.Identity}", as already represented by another one.""", Severity.Error) :
              issues.FirstOrDefault(i => i.Item == link.Target && i.Member == nameof(Entity.IsDeleted)) is Issue i ? i : new($"""This choice from {linkField.Entity} cannot be key-wise "{linkField.Identity}" because it is still filled by at least one real solution.""", Severity.Error));
      }
      else
      {
        foreach (var link in links)
          await NavigateIssues(linkField, issues, link, link.Filter).NoSync();
      }
    }
  }

  /// <summary>
  /// Returns the issue about the identity field of an entity whose identity duplicates that of another entity under the same
  /// parent, or null.
  /// </summary>
  public static async Task<Issue?> GetFieldUniquenessFailureAsync(this IComplex complex) =>
    complex is Entity { IsTemporary: false } entity && entity.EntityModel.IdentityFieldName is string fieldName &&
      await entity.Transaction.ViolatesIdentityUniquenessAsync(entity).NoSync() ?
        Issue.Error($"Another {entity.EntityModel.Name} under {entity.Parent} is identified as '{entity.Identity}'.", entity, fieldName) :
        null;

  /// <summary>
  /// Returns the link map that a link held by a partner of <paramref name="owner"/> applies: the link itself when it carries a filter.
  /// </summary>
  public static bool TryGetValue(this Link link, Entity owner, out Link linkMap)
  {
    linkMap = owner is not null && link.Filter is not null ? link : null;
    return linkMap is not null;
  }

  public static IEnumerable<Issue> GetCachedMemberIssues(this IComplex complex, string memberName) =>
    (complex is null ? null : Issues.GetIssues(complex)?.Where(i => ReferenceEquals(i.Item, complex) && i.Member == memberName)) ?? Array.Empty<Issue>();
  #endregion
}
