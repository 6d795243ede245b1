#pragma warning disable 1591
#nullable disable

// What the XAML compiler emits around the XamlTypeInfoProvider pieces: the public metadata provider,
// the provider's caches, and the IXamlType / IXamlMember classes its tables build (plainest form,
// with the members the pieces use).
namespace PribeZa.PribeZa_XamlTypeInfo
{
    /// <summary>Main class for providing metadata for the app.</summary>
    public sealed partial class XamlMetaDataProvider : global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        private XamlTypeInfoProvider _provider;

        private XamlTypeInfoProvider Provider => _provider ??= new XamlTypeInfoProvider();

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            return Provider.GetXamlTypeByType(type);
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            return Provider.GetXamlTypeByName(fullName);
        }

        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return new global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[0];
        }
    }

    internal partial class XamlTypeInfoProvider
    {
        private global::System.Collections.Generic.Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlType>
            _xamlTypeCacheByName = new global::System.Collections.Generic.Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlType>();
        private global::System.Collections.Generic.Dictionary<global::System.Type, global::Microsoft.UI.Xaml.Markup.IXamlType>
            _xamlTypeCacheByType = new global::System.Collections.Generic.Dictionary<global::System.Type, global::Microsoft.UI.Xaml.Markup.IXamlType>();
        private global::System.Collections.Generic.Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlMember>
            _xamlMembers = new global::System.Collections.Generic.Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlMember>();
    }

    internal delegate object Activator();
    internal delegate void StaticInitializer();
    internal delegate void AddToCollection(object instance, object item);
    internal delegate void AddToDictionary(object instance, object key, object item);
    internal delegate object BoxInstanceMethod(object instance);
    internal delegate object Getter(object instance);
    internal delegate void Setter(object instance, object value);

    /// <summary>A type the framework knows itself: only its name and underlying type are given.</summary>
    internal partial class XamlSystemBaseType : global::Microsoft.UI.Xaml.Markup.IXamlType
    {
        private readonly string _fullName;
        private readonly global::System.Type _underlyingType;

        public XamlSystemBaseType(string fullName, global::System.Type underlyingType)
        {
            _fullName = fullName;
            _underlyingType = underlyingType;
        }

        public string FullName => _fullName;
        public global::System.Type UnderlyingType => _underlyingType;

        public virtual global::Microsoft.UI.Xaml.Markup.IXamlType BaseType => throw new global::System.NotImplementedException();
        public virtual global::Microsoft.UI.Xaml.Markup.IXamlMember ContentProperty => throw new global::System.NotImplementedException();
        public virtual global::Microsoft.UI.Xaml.Markup.IXamlMember GetMember(string name) => throw new global::System.NotImplementedException();
        public virtual bool IsArray => throw new global::System.NotImplementedException();
        public virtual bool IsCollection => throw new global::System.NotImplementedException();
        public virtual bool IsConstructible => throw new global::System.NotImplementedException();
        public virtual bool IsDictionary => throw new global::System.NotImplementedException();
        public virtual bool IsMarkupExtension => throw new global::System.NotImplementedException();
        public virtual bool IsBindable => throw new global::System.NotImplementedException();
        public virtual global::Microsoft.UI.Xaml.Markup.IXamlType ItemType => throw new global::System.NotImplementedException();
        public virtual global::Microsoft.UI.Xaml.Markup.IXamlType KeyType => throw new global::System.NotImplementedException();
        public virtual global::Microsoft.UI.Xaml.Markup.IXamlType BoxedType => throw new global::System.NotImplementedException();
        public virtual object ActivateInstance() => throw new global::System.NotImplementedException();
        public virtual void AddToMap(object instance, object key, object item) => throw new global::System.NotImplementedException();
        public virtual void AddToVector(object instance, object item) => throw new global::System.NotImplementedException();
        public virtual void RunInitializer() => throw new global::System.NotImplementedException();
        public virtual object CreateFromString(string input) => throw new global::System.NotImplementedException();
    }

    /// <summary>A type of the app's tables: its base, members by short name, activator, adders and enum values.</summary>
    internal partial class XamlUserType : XamlSystemBaseType
    {
        private readonly XamlTypeInfoProvider _provider;
        private readonly global::Microsoft.UI.Xaml.Markup.IXamlType _baseType;
        private global::Microsoft.UI.Xaml.Markup.IXamlType _boxedType;
        private bool _isBindable;
        private bool _isReturnTypeStub;
        private bool _isLocalType;
        private string _contentPropertyName;
        private global::System.Collections.Generic.Dictionary<string, string> _memberNames;
        private global::System.Collections.Generic.Dictionary<string, object> _enumValues;

        public XamlUserType(XamlTypeInfoProvider provider, string fullName, global::System.Type fullType, global::Microsoft.UI.Xaml.Markup.IXamlType baseType)
            : base(fullName, fullType)
        {
            _provider = provider;
            _baseType = baseType;
        }

        public override global::Microsoft.UI.Xaml.Markup.IXamlType BaseType => _baseType;
        public override bool IsArray => false;
        public override bool IsCollection => CollectionAdd != null;
        public override bool IsConstructible => Activator != null;
        public override bool IsDictionary => DictionaryAdd != null;
        public override bool IsMarkupExtension => false;
        public override bool IsBindable => _isBindable;
        public bool IsReturnTypeStub => _isReturnTypeStub;
        public bool IsLocalType => _isLocalType;
        public override global::Microsoft.UI.Xaml.Markup.IXamlType BoxedType => _boxedType;
        public override global::Microsoft.UI.Xaml.Markup.IXamlType ItemType => null;
        public override global::Microsoft.UI.Xaml.Markup.IXamlType KeyType => null;

        public override global::Microsoft.UI.Xaml.Markup.IXamlMember ContentProperty => _provider.GetMemberByLongName(_contentPropertyName);

        public override global::Microsoft.UI.Xaml.Markup.IXamlMember GetMember(string name)
        {
            if (_memberNames != null && _memberNames.TryGetValue(name, out string longName))
            {
                return _provider.GetMemberByLongName(longName);
            }
            return null;
        }

        public override object ActivateInstance() => Activator();
        public override void AddToMap(object instance, object key, object item) => DictionaryAdd(instance, key, item);
        public override void AddToVector(object instance, object item) => CollectionAdd(instance, item);
        public override void RunInitializer() => StaticInitializer();

        public override object CreateFromString(string input)
        {
            if (BoxedType != null)
            {
                return BoxInstance(BoxedType.CreateFromString(input));
            }
            if (_enumValues != null)
            {
                // Flags are written "A, B": each part is a name or a number.
                int value = 0;
                foreach (string part in input.Split(','))
                {
                    string name = part.Trim();
                    if (_enumValues.TryGetValue(name, out object partValue))
                    {
                        value |= global::System.Convert.ToInt32(partValue);
                    }
                    else if (int.TryParse(name, out int number))
                    {
                        value |= number;
                    }
                    else
                    {
                        throw new global::System.ArgumentException(input, FullName);
                    }
                }
                return global::System.Convert.ChangeType(value, global::System.Enum.GetUnderlyingType(UnderlyingType));
            }
            throw new global::System.ArgumentException(input, FullName);
        }

        public Activator Activator { get; set; }
        public AddToCollection CollectionAdd { get; set; }
        public AddToDictionary DictionaryAdd { get; set; }
        public BoxInstanceMethod BoxInstance { get; set; }
        public StaticInitializer StaticInitializer { get; set; }

        public void SetContentPropertyName(string contentPropertyName) { _contentPropertyName = contentPropertyName; }
        public void SetIsBindable() { _isBindable = true; }
        public void SetIsReturnTypeStub() { _isReturnTypeStub = true; }
        public void SetIsLocalType() { _isLocalType = true; }
        public void SetBoxedType(global::Microsoft.UI.Xaml.Markup.IXamlType boxedType) { _boxedType = boxedType; }

        public object BoxType<T>(object instance) where T : struct
        {
            return new global::System.Nullable<T>((T)instance);
        }

        public void AddMemberName(string shortName)
        {
            _memberNames ??= new global::System.Collections.Generic.Dictionary<string, string>();
            _memberNames.Add(shortName, FullName + "." + shortName);
        }

        public void AddEnumValue(string name, object value)
        {
            _enumValues ??= new global::System.Collections.Generic.Dictionary<string, object>();
            _enumValues.Add(name, value);
        }
    }

    /// <summary>A member of the app's tables: its name, type name, flags, getter and setter.</summary>
    internal partial class XamlMember : global::Microsoft.UI.Xaml.Markup.IXamlMember
    {
        private readonly XamlTypeInfoProvider _provider;
        private readonly string _name;
        private readonly string _typeName;
        private bool _isDependencyProperty;
        private bool _isReadOnly;

        public XamlMember(XamlTypeInfoProvider provider, string name, string typeName)
        {
            _provider = provider;
            _name = name;
            _typeName = typeName;
        }

        public string Name => _name;
        public global::Microsoft.UI.Xaml.Markup.IXamlType Type => _provider.GetXamlTypeByName(_typeName);
        public global::Microsoft.UI.Xaml.Markup.IXamlType TargetType => null;
        public bool IsAttachable => false;
        public bool IsDependencyProperty => _isDependencyProperty;
        public bool IsReadOnly => _isReadOnly;

        public void SetIsDependencyProperty() { _isDependencyProperty = true; }
        public void SetIsReadOnly() { _isReadOnly = true; }

        public Getter Getter { get; set; }
        public Setter Setter { get; set; }

        public object GetValue(object instance)
        {
            if (Getter == null) throw new global::System.InvalidOperationException("GetValue");
            return Getter(instance);
        }

        public void SetValue(object instance, object value)
        {
            if (Setter == null) throw new global::System.InvalidOperationException("SetValue");
            Setter(instance, value);
        }
    }
}

#pragma warning restore 1591
