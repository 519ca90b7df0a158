/*
 * Defines the base for a member of a complex model, holding the member's collection shape, map
 * key, expressions, behavioural flags and modifiers. Most getters resolve a value in three steps:
 * the locally stored value, then the same property on the Fallback field, then a built-in default,
 * so a field inherits what it does not set itself. Fallback and UltimateFallback are looked up on
 * demand, or read from the fb and ufb fields when IsCaching is on. Those fields are filled by
 * OnReadAsync and refreshed whenever Base or Override changes. Change computation, change
 * application and property printing all work on the raw local fields, never on inherited values,
 * so only what this field itself declares is compared, applied or written.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Valsadex.Modeling;
namespace Valsadex
{
    using static Keywords;

    public abstract partial class Field : ModelItem, IMemberModel
    {
        #region TRANSIENT FIELDS, PROPERTIES & METHODS

        /// <summary>
        /// Cached result of the fallback lookup, used only while IsCaching is true; filled by
        /// OnReadAsync and ClearDerived.
        /// </summary>
        [Serializer.Exclude] Field fb;
        /// <summary>
        /// Cached result of the ultimate fallback lookup, kept in step with fb by the same two
        /// methods.
        /// </summary>
        [Serializer.Exclude] Field ufb;

        #endregion

        #region MODEL ELEMENT FEATURES

        public abstract Type                          ElementType { get; }
        /// <summary>
        /// Casts Parent directly, so it throws InvalidCastException when the parent is not an
        /// IComplexModel, for example while the field sits inside a Modification.
        /// </summary>
        public        IComplexModel                       ComplexModel => (IComplexModel) Parent;
        /// <summary>
        /// Without caching, each read blocks on the async lookup, and nearly every getter below
        /// reads Fallback, so one property access can trigger a lookup at each step of the chain.
        /// </summary>
        public override Field Fallback   => IsCaching ? fb  : this.GetFallbackMemberAsync().Await();
        public          Field UltimateFallback => IsCaching ? ufb : this.GetUltimateFallbackMemberAsync().Await();

        /// <summary>
        /// Resolves to the own caption, then the fallback's caption, which may itself inherit, and
        /// finally the field Name.
        /// </summary>
        public string Caption { get => base.Caption ?? Fallback?.Caption ?? Name;
                                set => base.Caption = value ; }
        public override string FullName => Parent.FullName + "." + Name;
        #endregion
        #region MEMBER MODEL

        /// <summary>
        /// Goes through the explicit IMemberModel.Owner rather than Parent, so it can differ from
        /// ComplexModel.
        /// </summary>
        public IComplexModel Complex => ((IMemberModel) this).Owner;
        #endregion
        #region FIELD FEATURES

        public virtual Importance DefaultImportance => default;
        /// <summary>
        /// Relies on Expr converting to bool: a field counts as a detail whenever its Expression,
        /// own or inherited, converts to true; the complex argument is not used here.
        /// </summary>
        public virtual bool IsDetail(EntityModel complex) => Expression;

        #region importance

        /// <summary>
        /// Null means not set locally, so the getter falls through to the fallback's importance and
        /// then to DefaultImportance.
        /// </summary>
        Importance? importance;
        public Importance Importance {  get => importance ?? Fallback?.Importance ?? DefaultImportance;
                                        set => importance = value ; }
        #endregion
        #region list & map related stuff

        /// <summary>
        /// Null means not set locally; the IsList getter then asks the fallback and finally answers
        /// false.
        /// </summary>
        bool?   isList;
        /// <summary>
        /// At most one of these four map key forms is expected to be set; MapKey and MapKeyName
        /// check them in the order type, class, entity, enumeration.
        /// </summary>
        Type    mk;
        ShallowLink<ClassModel>       mkc;
        ShallowLink<EntityModel>      mkt;
        ShallowLink<EnumerationModel> mke;
        /// <summary>Specifies whether the field is a list. Defaults to <c>false</c>.</summary>
        public bool     IsList  { get => isList ?? Fallback?.IsList ?? false;
                                  // IsMap also counts a map key inherited from the fallback, so a
                                  // field cannot become a list once it or its fallback has a map
                                  // key. Setting a map key does not check IsList; that conflict is
                                  // reported only during validation.
                                  set { if (   IsMap  &&  value  ) 
                                            throw new InvalidOperationException( nameof(MapKey).ToLower() + " is already set.");                   
                                      isList = value ; }}
        /// <summary>Specifies whether the field is a map. Defaults to <c>false</c>.</summary>
        public bool     IsMap   => mk!=null || mkc!=null || mkt!=null || mke!=null  ||  (Fallback?.IsMap?? false);
        /// <summary>Specifies whether the field is a scalar, i.e. neither a list nor a map.</summary>
        public bool     IsScalar => !IsList  &&  !IsMap;
        /// <summary>
        /// Subclasses can narrow this; by default only scalars fit in a list.
        /// </summary>
        public virtual bool     FitsList => IsScalar;
        public Type     MapKey  {
                                    // For an entity key the runtime key type is Link<T> over the
                                    // entity's runtime type; for an enumeration key the key is
                                    // stored as string. Only when no local form is set does it ask
                                    // the fallback.
                                    get => mk is not null ? mk
                                      : MapKeyClass  is ClassModel         cm ? cm.RuntimeType
                                      : MapKeyEntity is EntityModel        rm ? typeof (Link<>).MakeGenericType(rm.RuntimeType)
                                      : MapKeyEnum   is EnumerationModel   em ? typeof (string)
                                                                              : Fallback?.MapKey;
                                    set => mk = value; }
        /// <summary>
        /// Gives the display name of the key: the primitive of a type key, or the model's name for
        /// the three model forms; null when none resolves.
        /// </summary>
        public string   MapKeyName =>   mk is not null ? mk.GetPrimitive().ToString()
                                      : MapKeyClass  is ClassModel         cm ? cm.Name
                                      : MapKeyEntity is EntityModel        rm ? rm.Name
                                      : MapKeyEnum   is EnumerationModel   em ? em.Name
                                                                              : (string) null;
        /// <summary>
        /// The link is resolved lazily against this field; when no local link exists the fallback's
        /// class key is used.
        /// </summary>
        public  ClassModel  MapKeyClass { get => mkc?.LazyTarget (this)??Fallback?.MapKeyClass;
                                          // The explicit cast turns the model into a ShallowLink
                                          // for storage, so a later read resolves it again through
                                          // LazyTarget.
                                          set => mkc = (ShallowLink<ClassModel>) value; }
        public EntityModel MapKeyEntity { get => mkt?.LazyTarget (this)??Fallback?.MapKeyEntity;
                                          set => mkt = (ShallowLink<EntityModel>) value; }
        public EnumerationModel MapKeyEnum  { get => mke?.LazyTarget (this)??Fallback?.MapKeyEnum;
                                              set => mke = (ShallowLink<EnumerationModel>) value; }

    	/// <summary>
    	/// List wins over map: a field with ElementType int gives List&lt;int&gt; when IsList,
    	/// Dictionary&lt;string, int&gt; with an enumeration key, and plain int when scalar.
    	/// </summary>
    	public Type RuntimeType { get => IsList ?  typeof (List<>      ) .MakeGenericType (ElementType)
                                       : IsMap  ?  typeof (Dictionary<,>).MakeGenericType (MapKey     , ElementType) 
                                                :  ElementType; }
        #endregion
        #region element type

        /// <summary>
        /// Default type name is the primitive this field maps to; ToString pairs it with Name, e.g.
        /// "int Count" for an int primitive.
        /// </summary>
        public virtual string Typename => $"{this.GetPrimitive()}";
        public override       string ToString () => Typename + " " + Name;

        /// <summary>
        /// Base check that subclasses override for real element validation; here it returns false
        /// only for a null value on a field with a default, and throws for everything else.
        /// </summary>
        public virtual bool ValidateElement (ref object value)
        {
            if (value == null  && DefinesDefaultValue) return false;
            // The message says "an entry in" for lists and maps, since there the value is one
            // element rather than the whole field.
            throw new ArgumentException ($"Cannot assign {value} to {(IsScalar? string.Empty : "an entry in ")}{Caption}");
        }
        bool       IsGuid => this is GuidField;
        /// <summary>
        /// Simplifies to: not scalar, or not a GuidField. So the only fields without a default are
        /// scalar Guid fields; a Guid list still has one.
        /// </summary>
        public bool DefinesDefaultValue => !IsScalar  ||  !IsGuid && IsScalar;
    	#endregion
        #region Expr properties

        #region default value

        Expr? dex;
        /// <summary>
        /// Both accessors throw NotSupportedException when DefinesDefaultValue is false, so callers
        /// must check it first, for example before reading the Default of a scalar Guid field.
        /// </summary>
        public Expr Default {
            get => !DefinesDefaultValue ? throw new NotSupportedException ($"{this} does not define a default value.")
                                        : dex ?? Fallback?.Default ?? Str.Null;
            set => dex = !DefinesDefaultValue ? throw new NotSupportedException ($"{this} does not define a default value.")
                                              :  value; }
    	#endregion
        #region scoping
	
        Expr? scx;
        public Expr Scope {
            get => scx ?? Fallback?.Scope ?? Str.Null;
            set => scx = value; }
        #endregion
        #region initialization

        Expr? ix;
        public Expr Initialization {
            get => ix ?? Fallback?.Initialization ?? Str.Null;
            set => ix = value; }
        /// <summary>
        /// Subclasses may supply an initialization of their own; the base supplies none.
        /// </summary>
        public virtual Expr? DefaultInitialization => null;
        #endregion
        #region computation

        /// <summary>
        /// Hidden from the debugger's variable view, so it is not evaluated while inspecting a
        /// field.
        /// </summary>
        Expr? ex;
        [DebuggerBrowsable (DebuggerBrowsableState.Never)]
        public Expr Expression {
            get => ex ?? Fallback?.Expression ?? Str.Null;
            set => ex = value; }
        
        /// <summary>
        /// Only meaningful together with an Expression: IsReadOnly treats a computed field as
        /// writable only when a propagation is set, and validation reports a propagation without
        /// expression as an error.
        /// </summary>
        string pg;
        public string Propagation { get => pg ?? Fallback?.Propagation;
                                    set => pg = value;}
        #endregion
        #region formatting

        /// <summary>
        /// Lists become "(a;b;c)" with elements formatted one by one, and an empty list gives "()".
        /// A list field whose value is not an IList is formatted as one element. Maps are not
        /// supported and throw.
        /// </summary>
        public string FormatValue (object value, bool inFocus = false)
        {
            if (IsMap)          throw new NotImplementedException ();
            if (IsList  &&  value is IList)
            {
                var stringBuilder = new StringBuilder ();
                stringBuilder.Append ('(');
                var first = true;
                foreach (var x in (IEnumerable) value)
                {
                    // The first flag puts a separator only between elements, never before the
                    // first one.
                    if (first)  first = false;
                    else        stringBuilder.Append (';');
                    stringBuilder.Append (FormatElement (x, inFocus));
                }
                return stringBuilder.Append (')').ToString ();

            }
            else return
                FormatElement (value, inFocus);
        }
        /// <summary>
        /// Default element formatting is the value's own string form; null gives an empty string.
        /// Subclasses override this to format per type, optionally differently when inFocus.
        /// </summary>
        public virtual string FormatElement (object value, bool inFocus = false) => $"{value}";
       /// <summary>
       /// Base input trimming; subclasses can override to keep or change whitespace.
       /// </summary>
       public virtual Str TrimInput (Str input) => input.Trim ();
        #endregion
        #endregion
        #region behavioural properties

        /// <summary>
        /// Read-only when computed without propagation, or when ReadOnly's body is literally
        /// BooleanField.True. Otherwise, if ReadOnly converts to false, it is read-only when the
        /// owning entity is read-only, or when the entity is defaulted and this field is its
        /// identity field.
        /// </summary>
        public virtual bool IsReadOnly => Expression &&  Propagation == null  
                                          || ReadOnly.Body == BooleanField.True
                                          || (! ReadOnly 
                                              &&  Complex is EntityModel em &&  (em.IsReadOnly || em.IsDefaulted && Name == em.IdentityFieldName));
        /// <summary>
        /// Only an exact BooleanField.True body counts; any other hidden expression leaves IsHidden
        /// false.
        /// </summary>
        public bool IsHidden   => Hidden.Body   == BooleanField.True;

        #region readonly

        /// <summary>
        /// Protected so subclasses can read the local value directly, bypassing the fallback chain.
        /// </summary>
        protected Expr? rox;
        public virtual Expr ReadOnly {
            get => rox ?? Fallback?.ReadOnly ?? Str.Null;
            set => rox = value; }
        #endregion
        #region hidden

        protected Expr? hx;
        public virtual Expr Hidden {
            get => hx ?? Fallback?.Hidden ?? Str.Null;
            set => hx = value; }
        #endregion
        #region locked

        /// <summary>
        /// Follows the same local, fallback, Str.Null resolution as the other expression
        /// properties.
        /// </summary>
        Expr? lx;
        public Expr Locked {
            get => lx ?? Fallback?.Locked ?? Str.Null;
            set => lx = value; }
        #endregion
        #endregion
        #region custom check properties

        /// <summary>
        /// Local storage for Instruction, Constraint, Base and Override; the last two are never
        /// inherited.
        /// </summary>
        Expr?                                   isx;
        ExprI?                                  cx;
        ShallowLink<Field>                      bp;
        string                                  or;
        public Expr Instruction { get => isx ?? Fallback?.Instruction ?? Str.Null;
                                  set => isx = value; }
        public ExprI Constraint { get => cx ?? Fallback?.Constraint ?? Str.Null;
                                  set => cx = value; }
        /// <summary>
        /// Setting Base or Override changes which field is the fallback, so the cached fb and ufb
        /// are recomputed right away.
        /// </summary>
        public ModelLink Base    { get => bp;
                                   set { bp = (ShallowLink<Field>) value; ClearDerived (); }}
        public string Override   { get => or;
                                   set { or = value; ClearDerived (); }}

        /// <summary>
        /// Recomputes the cached fallbacks instead of nulling them, blocking on both lookups; it
        /// runs on every Base or Override assignment, whether or not caching is on.
        /// </summary>
        protected void ClearDerived ()
        {
            fb  = this.GetFallbackMemberAsync().Await();
            ufb = this.GetUltimateFallbackMemberAsync().Await();
        }
        #endregion
        #region Placeholder

        Expr? ph;
        public Expr Placeholder {
            // Placeholder is only inherited from a fallback that is a TextField; other fallback
            // kinds yield Str.Null.
            get => ph ?? (Fallback as TextField)?.Placeholder ?? Str.Null;
            set => ph = value; }
        #endregion

        /// <summary>
        /// These flags hold only null or true: setting false stores null. So a cleared modifier
        /// looks the same as one never set, and change computation and printing see no difference
        /// between the two.
        /// </summary>
        bool? a, sld, prv;
        public virtual bool  Abstract { get => a   == true;
                                        set => a   = value == false ? null : (bool?) true; }
        public         bool  Sealed   { get => sld == true;
                                        set => sld = value == false ? null : (bool?) true; }
        public         bool  Private  { get => prv == true;
                                        set => prv = value == false ? null : (bool?) true; }
        /// <summary>
        /// Subclasses that refer to another model element return its link; the base has none.
        /// </summary>
        public virtual ModelLink SubType => null;

    	/// <summary>
    	/// Chains the fallback's hints with this item's own dhx; the result is null when the chain
    	/// gives nothing.
    	/// </summary>
    	public override string[] DiagramHint =>
            (Fallback?.DiagramHint).Chain (dhx)?.ToArray ();
        #endregion
        #region REFLECTION SUPPORT

        /// <summary>
        /// Reports a property as declared only when its local backing field holds a value, so
        /// inherited values do not count. Properties not in the switch, and all modifiers, are
        /// passed on to the base.
        /// </summary>
        public override bool Declares (Enum propertyOrModifier) =>  propertyOrModifier is properties p  
                                                                && p switch
                                                                   {    properties.initialization => ix  .HasValue,
                                                                        properties.expression     => ex  .HasValue,
                                                                        properties.@default       => dex .HasValue,
                                                                        properties.instruction    => isx .HasValue,
                                                                        properties.constraint     => cx  .HasValue,
                                                                        properties.scope          => scx .HasValue,
                                                                        _                         => false
                                                                    }
                                                                ||  base.Declares (propertyOrModifier);
		#endregion
        #region CACHE SUPPORT

        /// <summary>
        /// The base read runs first, then, only when caching, both fallbacks are resolved and
        /// stored, fb before ufb.
        /// </summary>
        protected internal override async Task OnReadAsync ()
        {
            await base.OnReadAsync ().NoSync ();
            if (IsCaching)
            {
                fb  = await this.GetFallbackMemberAsync     ().NoSync ();
                ufb = await this.GetUltimateFallbackMemberAsync ().NoSync ();
            }
        }
        #endregion
        #region VALIDATION SUPPORT

        /// <summary>
        /// Runs base and shared checks first, then adds this field's own errors and warnings to the
        /// same collection.
        /// </summary>
        protected internal override async Task OnCollectIssuesAsync (ICollection<Issue> issues)
        {
            await                base.OnCollectIssuesAsync (issues).NoSync ();
            await                this.CollectIssuesAsync   (issues).NoSync ();
            // A field may sit directly in a complex model, or in a Modification whose target is
            // one; anywhere else is an error.
            if (Parent is not IComplexModel &&  !(Parent is Modification m && m.Target is IComplexModel))
                issues.Err (message: $"Cannot be defined in {Parent}.", item: this);
            // When the field is computed, local Default and Initialization are ignored, so they
            // are warned about; without an expression a local Propagation is an error.
            if (     ! Expression)
            {
                if (pg != null)                issues.Err (message: "Cannot be declared without expression.", item: this, member: nameof(Propagation).ToLower());
            }
            else
            {
                if (dex != null)               issues.Warn (message: $"Will be ignored, because {properties.expression}='{Expression.Body}' takes priority.", item: this, member: properties.@default      .ToString ());
                if (ix  != null)               issues.Warn (message: $"Will be ignored, because {properties.expression}='{Expression.Body}' takes priority.", item: this, member: properties.initialization.ToString ());
            }
            // For scalar Guid fields a local default or initialization has no effect, so each is
            // warned about separately.
            if (! DefinesDefaultValue)
            {   if (dex != null)               issues.Warn (message: "Will be ignored."        , item: this, member: properties.@default      .ToString ());
                if (ix  != null)               issues.Warn (message: "Will be ignored."        , item: this, member: properties.initialization.ToString ());
            }
            // Both can only hold through inheritance or a map key set after IsList, since the
            // IsList setter blocks the other order.
            if (IsList  &&  IsMap)             issues.Err (message: "Cannot specify both"      , item: this, member: modifiers.list.ToString (), otherMember: properties.mapkey.ToString ());
        }
        #endregion
        #region CHANGE SUPPORT
            /// <summary>
            /// Compares local raw values with those of the new field, so an inherited value that
            /// merely changes upstream produces no change here.
            /// </summary>
            public override IEnumerable <Modification.Change> ComputeChanges (IModelElement newMel)
            {   foreach (var change in base.ComputeChanges (newMel))
                    yield return change;
                // The cast assumes newMel is a Field; any other element type throws
                // InvalidCastException.
                var newField = (Field) newMel;
                if (     a  != newField.a  )   yield return Modification.    CreateModifierChange (modifiers.@abstract,   a,  newField. a);
                if (   sld  != newField.sld )   yield return Modification.    CreateModifierChange (modifiers.@sealed  , sld,  newField.sld);
                if (   prv  != newField.prv )   yield return Modification.    CreateModifierChange (modifiers.@private , prv,  newField.prv);
                if (isList  != newField.isList) yield return Modification.    CreateModifierChange (modifiers.list    ,isList,  newField.isList);
                if (    bp  != newField.bp  )   yield return Modification.CreatePropertyChange   (properties.@base    , bp,    newField.bp);
                if (    or  != newField.or  )   yield return Modification.CreatePropertyChange   (properties.@override,  or,    newField.or);

                // The four map key forms are treated as one property: the first non-null local
                // form, in the order type, class, entity, enumeration, is compared, and the static
                // Equals handles null on either side.
                var objMapKey = mk ?? (object) mkc ?? mkt ?? (object) mke;
                var newObjMapKey = newField.mk ?? (object) newField.mkc ?? newField.mkt ?? (object) newField.mke;
                if (!Equals (objMapKey, newObjMapKey)) yield return Modification.CreatePropertyChange (properties.mapkey, objMapKey, newObjMapKey);

                // Expr? comparisons use lifted equality: two nulls are equal, and null versus a
                // value counts as a change.
                if (rox != newField.rox) yield return Modification.CreatePropertyChange (properties.     @readonly,      rox,  newField.rox);
                if (hx  != newField.hx ) yield return Modification.CreatePropertyChange (properties.        hidden,       hx,  newField.hx );
                if (lx  != newField.lx ) yield return Modification.CreatePropertyChange (properties.        locked,       lx,  newField.lx );
                if (cx  != newField.cx ) yield return Modification.CreatePropertyChange (properties.    constraint,       cx,  newField.cx );
                if (scx != newField.scx) yield return Modification.CreatePropertyChange (properties.         scope,      scx,  newField.scx);   
                if (ix  != newField.ix ) yield return Modification.CreatePropertyChange (properties.initialization,       ix,  newField.ix );
                if (ex  != newField.ex ) yield return Modification.CreatePropertyChange (properties.    expression,       ex,  newField.ex );
                if (pg  != newField.pg ) yield return Modification.CreatePropertyChange (properties.   propagation,       pg,  newField.pg );

                if (importance != newField.importance)
                                         yield return Modification.CreatePropertyChange (properties.    importance, importance, newField.importance);
                if (dex != newField.dex) yield return Modification.CreatePropertyChange (properties.     @default,      dex,  newField.dex );
                if (ph  != newField.ph ) yield return Modification.CreatePropertyChange (properties.    placeholder,       ph,  newField.ph);
                if (isx != newField.isx) yield return Modification.CreatePropertyChange (properties.    instruction,      isx,  newField.isx);
            }

            /// <summary>
            /// Uses the non-short-circuit | so every Apply call runs even after one has returned
            /// true; with || later properties in the same modification would be skipped. The result
            /// is true if any of them applied.
            /// </summary>
            public override bool ApplyChanges (Modification modification)
            {
                return   base.ApplyChanges (modification)
                      |  modification.Apply (modifiers.@abstract   ,  ref a                                             )
                      |  modification.Apply (modifiers.@sealed     ,  ref sld                                           )
                      |  modification.Apply (modifiers.@private    ,  ref prv                                           )
                      |  modification.Apply (modifiers.list        ,  ref isList                                        )
                      |  modification.Apply (properties.@base      ,  ref bp                                            )
                      |  modification.Apply (properties.@override  , ref or                                             )
                      |  modification.Apply (properties.mapkey     , ref mk       , ref mkc       , ref mkt      ,ref mke   )
                      |  modification.Apply (properties.@readonly  , ref rox                                            )
                      |  modification.Apply (properties.hidden     , ref hx                                             )
                      |  modification.Apply (properties.locked     , ref lx                                             )
                      |  modification.Apply (properties.constraint , ref cx                                             )
                      |  modification.Apply (properties.scope      , ref scx                                            )
                      |  modification.Apply (properties.initialization     , ref ix                                     )
                      |  modification.Apply (properties.expression , ref ex                                             )
                      |  modification.Apply (properties.propagation, ref pg                                             )
                      |  modification.Apply (properties.importance , ref importance                                     )
                      |  modification.Apply (properties.@default   , ref dex                                            )
                      |  modification.Apply (properties.placeholder, ref ph                                             )
                      |  modification.Apply (properties.instruction, ref isx                                            );
            }
            /// <summary>
            /// Writes local values in the same order as ComputeChanges and ApplyChanges, with the
            /// map key as one property built from the first set form.
            /// </summary>
            public override StringBuilder AppendProperties (StringBuilder sb, string indentation)
                =>  base.AppendProperties (sb, indentation)
                        .AppendModifier (     indentation,  modifiers.@abstract,   a)
                        .AppendModifier (indentation,  modifiers.@sealed,      sld)
                        .AppendModifier (indentation,  modifiers.@private,     prv)
                        .AppendModifier (indentation,  modifiers.list,          isList)
                        .AppendProperty (indentation,  properties.@base,        bp)
                        .AppendProperty (indentation,  properties.@override,    or)
                        .AppendProperty (indentation , properties.mapkey     , mk ?? (object) mkc ?? mkt ?? (object) mke)
                        .AppendProperty (indentation,  properties.@readonly,    rox)
                        .AppendProperty (indentation,  properties.hidden,       hx)
                        .AppendProperty (indentation,  properties.locked,       lx)
                        .AppendProperty (indentation,  properties.constraint,   cx)
                        .AppendProperty (indentation,  properties.scope,        scx)
                        .AppendProperty (indentation,  properties.initialization,        ix)
                        .AppendProperty (indentation,  properties.expression,   ex)
                        .AppendProperty (indentation,  properties.propagation,  pg)
                        .AppendProperty (indentation,  properties.importance,   importance)
                        .AppendProperty (indentation,  properties.@default,     dex)
                        .AppendProperty (indentation,  properties.placeholder,  ph)
                        .AppendProperty (indentation,  properties.instruction,  isx);
        #endregion
    }
}
