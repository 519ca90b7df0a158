/*
 * Adds a format property to value-type model elements and converts incoming values to V. Diffing,
 * applying and printing each run the base class first and then handle the format. String input is
 * deserialized, with quotes added for some field types, and display uses the format unless the
 * element is in focus.
 */
using System.Globalization;
using System.Text;

namespace Valsadex;

/// <summary>
/// Represents a value tyoe model element.
/// </summary>
public abstract class ValueField<V> : ValueField where V : struct
{

    /// <inheritdoc/>
    public override IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
    {
        foreach (Modification.Change c in base.ComputeChanges (newMel))
            yield return c;

        ValueField<V> newValue = (ValueField<V>) newMel;

        if (f != newValue.f)
            yield return Modification.CreatePropertyChange (Keywords.properties.format, f, newValue.f);
    }

    /// <inheritdoc/>
    public override bool ApplyChanges(Modification modification)
    {
        // The non-short-circuit | makes the format change apply even when the base already
        // reported a change.
        return base.ApplyChanges (modification) | modification.Apply (Keywords.properties.format, ref f);
    }

    /// <inheritdoc/>
    public override StringBuilder AppendProperties(StringBuilder sb, string indentation)
    {
        return base.AppendProperties (sb, indentation).AppendProperty (indentation, Keywords.properties.format, f);
    }

    /// <inheritdoc/>
    public override Type ElementType => typeof (V);

    /// <inheritdoc/>
    override public bool ValidateElement(ref Object? value)
    {
        if (value is string s)
        {
            // For these field types the text is wrapped in double quotes before deserializing, so
            // 12:30 is passed as "12:30".
            bool quoted =
                this is DateTimeField || this is CharacterField || this is TimeField;
            value = Serializer.Deserialize<V> (quoted ? '"' + s + '"' : s);
            return true;
        }

        // If value has the correct type then we are done.

        if (value != null && ElementType.IsAssignableFrom (value.GetType ()))
            return false;

        // Type inconsistent value.

        return base.ValidateElement (ref value);
    }

    /// <inheritdoc/>
    public override string FormatElement(Object? value, bool inFocus = false)
    {
        // With Format "N2" and value 3.5, this yields "3.50" under an English culture; in focus,
        // the value is shown unformatted.
        return
            inFocus || Format == null ?
                string.Format (CultureInfo.CurrentCulture, "{0}", value) :
                string.Format (CultureInfo.CurrentCulture, "{0:" + Format + "}", value);
    }
}
