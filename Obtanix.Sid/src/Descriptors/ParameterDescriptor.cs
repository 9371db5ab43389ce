/*
 * Describes one device parameter: its hierarchical name, how it is reached (communication
 * properties or an address, at least one required), access and security levels, data type, initial
 * value, range limits, units, and an optional expression. The constructors chain so that the
 * private one sets identity, access and data type first. The range limits are then checked against
 * the data type, and an expression finally forces scalar data types to single-precision float. The
 * ISerializable constructor also accepts older stream layouts and defers a plain-string initial
 * value until OnDeserialized. ValidateDependencies checks references and derives limits against
 * the full parameter map, and Compare reports field-level differences to a callback.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Obtanix.Utility;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// Parameter descriptor
    /// </summary>
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class ParameterDescriptor : IParameterDescriptor, ISerializable
    {
        [JsonProperty(PropertyName = "Name")] 
        private readonly ParameterName _name;

        [JsonProperty(PropertyName = "CommunicationProperties")]
        private readonly CommunicationProperties _communicationProperties;

        [JsonProperty(PropertyName = "Access")]
        [JsonConverter(typeof(StringEnumConverter))]
        private AccessType _access;

        [JsonProperty(PropertyName = "IsHidden")]
        public bool IsHidden { get; private set; }

        [JsonProperty(PropertyName = "DataTypeDescriptor")]
        private IDataTypeDescriptor _dataTypeDescriptor;

        [JsonProperty(PropertyName = "ReadSecurityLevel")]
        private int _readSecurityLevel;

        [JsonProperty(PropertyName = "WriteSecurityLevel")]
        private int _writeSecurityLevel;

        /// <summary>
        /// The machine registered servlink initial value of the parameter.
        /// </summary>
        [JsonProperty(PropertyName = "InitialValue")] 
        private TextValue _initialValue;

        [JsonProperty(PropertyName = "Minimum")]
        private RangeLimitDescriptor _minimum;

        [JsonProperty(PropertyName = "Maximum")]
        private RangeLimitDescriptor _maximum;

        [JsonProperty(PropertyName = "Units")]
        private string _units;

        [JsonProperty(PropertyName = "Description")]
        private string _description;

        [JsonProperty(PropertyName = "NonVolatileGroupId")]
        private uint _nonVolatileGroupId;

        [JsonProperty(PropertyName = "Address")]
        private readonly uint? _address;

        [JsonProperty(PropertyName = "ExpressionDescriptor")]
        private ExpressionDescriptor _expressionDescriptor;

        /// <summary>
        /// Set only by the deserialization constructor when the stream stores the initial value as
        /// a plain string; InitializeLegacyInitialValue turns it into a TextValue once
        /// deserialization completes.
        /// </summary>
        private string _deserializedInitialValue;

        [JsonConstructor]
        public ParameterDescriptor()
        {
        }

        /// <summary>
        /// Throws when neither communication properties nor an address is given. Every public
        /// constructor chains here first, so _access and _dataTypeDescriptor are already set when
        /// GetRangeLimit reads IsReadOnly and the data type.
        /// </summary>
        private ParameterDescriptor(string name, CommunicationProperties communicationProperties, uint? address, AccessType access, bool isHidden, IDataTypeDescriptor dataTypeDescriptor)
        {
            _name = new ParameterName(name);
            if (communicationProperties == null && !address.HasValue)
            {
                throw new ArgumentNullException("Parmeter " + name + " error: The communicationProperties and the address for a parameter cannot both be null.");
            }
            _communicationProperties = communicationProperties;
            _address = address;
            
            _access = access;
            _dataTypeDescriptor = dataTypeDescriptor;
            IsHidden = isHidden;
        }

        public ParameterDescriptor(string name, CommunicationProperties communicationProperties, uint? address, AccessType access, bool isHidden, IDataTypeDescriptor dataTypeDescriptor, RangeLimitDescriptor minimum, RangeLimitDescriptor maximum, TextValue initialValue)
            : this(name, communicationProperties, address, access, isHidden, dataTypeDescriptor)
        {
            _initialValue = initialValue;
            // A null limit takes the data type's default. A constant limit that the data type
            // cannot parse throws for a writable parameter and falls back to the default for a
            // read-only one.
            _minimum = GetRangeLimit(minimum, _dataTypeDescriptor.DefaultMinimumRangeLimit(), "minimum");
            _maximum = GetRangeLimit(maximum, _dataTypeDescriptor.DefaultMaximumRangeLimit(), "maximum");
        }

        public ParameterDescriptor(string name, CommunicationProperties communicationProperties, uint? address, AccessType access, bool isHidden, IDataTypeDescriptor dataTypeDescriptor, int readSecurityLevel, int writeSecurityLevel,
                                   TextValue initialValue, RangeLimitDescriptor minimum, RangeLimitDescriptor maximum,
                                   ExpressionDescriptor expression, string units, string description, uint nonVolatileGroupId)
            : this(name, communicationProperties, address, access, isHidden, dataTypeDescriptor, minimum, maximum, initialValue)
        {
            if (expression != null)
            {
                // Expressions are accepted only for numeric data types. The chained constructor
                // has already checked the range limits against this declared type, before
                // FixComputedParamDataType may replace it.
                if (!(_dataTypeDescriptor is INumericDescriptor))
                {
                    throw new ArgumentException("Cannot create a parameter descriptor with an expression that is not of a numeric data type");
                }
                _expressionDescriptor = expression;
                FixComputedParamDataType();
            }
            _readSecurityLevel = readSecurityLevel;
            _writeSecurityLevel = writeSecurityLevel;
            _units = units;
            _description = description;
            _nonVolatileGroupId = nonVolatileGroupId;
        }

        /// <summary>
        /// Same as the full constructor, but with no expression, so the declared data type is kept
        /// as given.
        /// </summary>
        public ParameterDescriptor(string name, CommunicationProperties communicationProperties, uint? address, AccessType access, bool isHidden, IDataTypeDescriptor dataTypeDescriptor, int readSecurityLevel,
                                   int writeSecurityLevel, TextValue initialValue, RangeLimitDescriptor minimum,
                                   RangeLimitDescriptor maximum, string units, string description,
                                   uint nonVolatileGroupId)
            : this(name, communicationProperties, address, access, isHidden, dataTypeDescriptor, readSecurityLevel, writeSecurityLevel, initialValue, minimum, maximum, null, units, description, nonVolatileGroupId)
        {
        }

        /// <summary>
        /// Assigns every stored field from other, IsHidden included, without cloning any member, so
        /// the copy refers to the same name, data type, limit and expression objects.
        /// </summary>
        public ParameterDescriptor(ParameterDescriptor other)
        {
            _name = other.Name;
            _communicationProperties = other.CommunicationProperties;
            _address = other.Address;
            _access = other._access;
            IsHidden = other.IsHidden;
            _dataTypeDescriptor = other._dataTypeDescriptor;
            _readSecurityLevel = other._readSecurityLevel;
            _writeSecurityLevel = other._writeSecurityLevel;
            _initialValue = other._initialValue;
            _minimum = other._minimum;
            _maximum = other._maximum;
            _units = other._units;
            _description = other._description;
            _nonVolatileGroupId = other._nonVolatileGroupId;
            _expressionDescriptor = other._expressionDescriptor;
        }

        /// <summary>
        /// Returns this when the parameter is already read-write. Otherwise it returns a read-write
        /// copy that fills a missing minimum or maximum with the data type's defaults, and this
        /// instance stays unchanged.
        /// </summary>
        public ParameterDescriptor ToSettingDescriptor
        {
            get
            {
                if (IsSetting) return this;
                var newDesc = new ParameterDescriptor(this) {Access = AccessType.ReadWrite};
                if (newDesc.Maximum == null) newDesc.Maximum = newDesc.DataTypeDescriptor.DefaultMaximumRangeLimit();
                if (newDesc.Minimum == null) newDesc.Minimum = newDesc.DataTypeDescriptor.DefaultMinimumRangeLimit();
                return newDesc;
            }
        }

        #region Serialization
        /// <summary>
        /// Deserialization constructor
        /// </summary>
        /// <param name="info">data</param>
        /// <param name="context">context</param>
        protected ParameterDescriptor(SerializationInfo info, StreamingContext context)
        {
            // These three flags decide IsHidden at the end. A converted legacy access value, an
            // old visibility flag set to false, or an explicit hidden flag each makes the
            // parameter hidden.
            var isLegacyAccessValueConverted = false;
            var isVisible = true;
            var explicitIsHidden = false;

            _name = (ParameterName)info.GetValue("_name", typeof(ParameterName));
            if (info.Exists("_communicationProperties"))
            {
                _communicationProperties = (CommunicationProperties) info.GetValue("_communicationProperties", typeof (CommunicationProperties));
            }
            else
            {
                // Older streams carry a handle instead of communication properties. A non-null
                // handle becomes communication properties with only that handle set; a null one
                // leaves them null.
                uint? oldHandle = (uint?) info.GetValue("_handle", typeof (uint?));
                if (oldHandle != null)
                {
                    _communicationProperties = new CommunicationProperties(new uint?(oldHandle.Value), null, null);
                }
            }

            _address = (uint?)info.GetValue("_address", typeof(uint?));
            // If the access value cannot be read as AccessType, it is read as LegacyAccessType and
            // mapped. The mapping reports through isLegacyAccessValueConverted whether the
            // parameter must be treated as hidden.
            if (!info.TryGet("_access", ref _access))
            {
                var legacyAccess = (LegacyAccessType)info.GetValue("_access", typeof (LegacyAccessType));
                _access = AccessTypeFunctions.FixLegacyAccessType(legacyAccess, out isLegacyAccessValueConverted);                
            }

            _readSecurityLevel = info.GetInt32("_readSecurityLevel");
            _writeSecurityLevel = info.GetInt32("_writeSecurityLevel");
            _minimum = (RangeLimitDescriptor) info.GetValue("_minimum", typeof (RangeLimitDescriptor));
            _maximum = (RangeLimitDescriptor) info.GetValue("_maximum", typeof (RangeLimitDescriptor));

            // SerializationInfo getters throw when a name is missing, so the two optional
            // visibility entries are searched for before they are read.
            if (IsSerialized("IsHidden", info))
                explicitIsHidden = info.GetBoolean("IsHidden");
            if (IsSerialized("_userVisible", info))
                isVisible = info.GetBoolean("_userVisible");

            if (info.Exists("_expressionDescriptor"))
            {
               _expressionDescriptor = (ExpressionDescriptor)info.GetValue("_expressionDescriptor", typeof(ExpressionDescriptor));
            }

            _dataTypeDescriptor = (IDataTypeDescriptor)info.GetValue("_dataTypeDescriptor", typeof(IDataTypeDescriptor));

            // Newer streams store a TextValue. Older ones store a string, which is kept in
            // _deserializedInitialValue and converted in InitializeLegacyInitialValue.
            if (info.CanGetValue("_initialValue", typeof(TextValue)))
            {
               _initialValue = (TextValue)info.GetValue("_initialValue", typeof (TextValue));
            }
            else
            {
                _deserializedInitialValue = info.GetString("_initialValue");
            }


            IsHidden = isLegacyAccessValueConverted || !isVisible || explicitIsHidden;
            _units = info.GetString("_units");
            _description = info.GetString("_description");
            _nonVolatileGroupId = info.GetUInt32("_nonVolatileGroupId"); 
            // Runs after the stored data type is read, so a computed scalar parameter read from
            // any layout ends up with the single-precision float type.
            FixComputedParamDataType();
        }

        /// <summary>
        /// Serialization method
        /// </summary>
        /// <param name="info">data</param>
        /// <param name="context">context</param>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Writes IsHidden rather than the legacy visibility flag, and writes
            // _communicationProperties rather than a handle. A stream written here is therefore
            // read back through the newer branches of the deserialization constructor.
            info.AddValue("_name", _name);
            info.AddValue("_communicationProperties", _communicationProperties);
            info.AddValue("_address", _address);
            info.AddValue("_access", _access);
            info.AddValue("IsHidden", IsHidden);
            info.AddValue("_dataTypeDescriptor", _dataTypeDescriptor);
            info.AddValue("_readSecurityLevel", _readSecurityLevel);
            info.AddValue("_writeSecurityLevel", _writeSecurityLevel);
            info.AddValue("_initialValue", _initialValue);
            info.AddValue("_minimum", _minimum);
            info.AddValue("_maximum", _maximum);
            info.AddValue("_units", _units);
            info.AddValue("_description", _description);
            info.AddValue("_nonVolatileGroupId", _nonVolatileGroupId);
            info.AddValue("_expressionDescriptor", _expressionDescriptor);
        }

        [OnDeserialized]
        public void InitializeLegacyInitialValue(StreamingContext context)
        {
            // Parses the legacy string with the data type as it stands after
            // FixComputedParamDataType, so the text of a computed scalar parameter is read as a
            // float. A null, empty or whitespace string leaves the initial value null.
            if (!string.IsNullOrWhiteSpace(_deserializedInitialValue))
            {
                _initialValue = _dataTypeDescriptor.CreateValue(_deserializedInitialValue);
            }
        }

        private static bool IsSerialized(string name, SerializationInfo info)
        {
            // Scans the stored entries one by one for an exact, case-sensitive name match.
            SerializationInfoEnumerator members = info.GetEnumerator();
            while (members.MoveNext())
            {
                if (members.Current.Name.Equals(name)) return true;
            }
            return false;
        }
        #endregion

        public ParameterName Name
        {
            get { return _name; }
        }

        public CommunicationProperties CommunicationProperties
        {
            get { return _communicationProperties; }
        }

        public AccessType Access
        {
            get { return _access; }
            set { _access = value; }
        }

        public IDataTypeDescriptor DataTypeDescriptor
        {
            get { return _dataTypeDescriptor; }
        }

        public int ReadSecurityLevel
        {
            get { return _readSecurityLevel; }
        }

        public int WriteSecurityLevel
        {
            get { return _writeSecurityLevel; }
        }

        public TextValue InitialValue
        {
            get { return _initialValue; }
            set { _initialValue = value; }
        }

        /// <summary>
        /// Gets the maximum legal value for the parameter
        /// </summary>
        public RangeLimitDescriptor Maximum
        {
            get { return _maximum; }
            set { _maximum = value; }
        }

        /// <summary>
        /// Gets the minimum legal value for the parameter
        /// </summary>
        public RangeLimitDescriptor Minimum
        {
            get { return _minimum; }
            set { _minimum = value; }
        }


        /// <summary>
        /// Gets the units of the value returned by the Servlink read of this component
        /// </summary>
        public string Units
        {
            get { return _units; }
            set { _units = value; }
        }

        public string Description
        {
            get { return _description; }
        }

        public uint NonVolatileGroupId
        {
            get { return _nonVolatileGroupId; }
        }

        public uint? Address
        {
            get { return _address; }
        }

        public ExpressionDescriptor ExpressionDescriptor
        {
            get { return _expressionDescriptor; }
        }

        public ParameterName ComputedBaseParameterName
        {
            // Call only when IsComputed is true; this reads the expression descriptor directly.
            get { return _expressionDescriptor.ParameterName; }
        }

        public ParameterName BitFieldBaseParameterName
        {
            // Call only when IsBitField is true; any other data type fails the cast.
            get { return ((IBitFieldDataTypeDescriptor) _dataTypeDescriptor).BaseParameterName; }
        }

        public bool IsDerived
        {
            get { return IsComputed || IsBitField; }
        }

        public bool IsComputed
        {
            // An expression that names no base parameter, as on array parameters, does not make
            // the parameter computed.
            get { return _expressionDescriptor?.ParameterName != null; }
        }

        public bool IsBitField
        {
            get { return _dataTypeDescriptor is IBitFieldDataTypeDescriptor; }
        }

        public bool SupportsTextSearch
        {
            get { return _dataTypeDescriptor.SupportsTextSearch; }
        }

        public override string ToString()
        {
            return _name.DisplayName;
        }

        /// <summary>
        /// Compares every stored field except IsHidden. GetHashCode uses only the name, which equal
        /// descriptors always share.
        /// </summary>
        public override bool Equals(object other)
        {
            var param = other as ParameterDescriptor;
            if (param == null) return false;
            return Equals(_name, param._name) 
                && Equals(_communicationProperties, param._communicationProperties) 
                && Equals(_access, param._access) 
                && Equals(_dataTypeDescriptor, param._dataTypeDescriptor) 
                && Equals(_readSecurityLevel, param._readSecurityLevel) 
                && Equals(_writeSecurityLevel, param._writeSecurityLevel) 
                && Equals(_initialValue, param._initialValue) 
                && Equals(_minimum, param._minimum) 
                && Equals(_maximum, param._maximum) 
                && Equals(_units, param._units) 
                && Equals(_description, param._description)
                && Equals(_nonVolatileGroupId, param._nonVolatileGroupId)
                && Equals(_address, param._address)
                && Equals(_expressionDescriptor, param._expressionDescriptor);
        }

        public override int GetHashCode()
        {
            return _name == null ? 0 : _name.GetHashCode();
        }

        /// <summary>
        /// Determines if the input text value is able to be parsed by the data type descriptor
        /// </summary>
        /// <param name="inputValue">The text representation of the value</param>
        /// <returns>True if the text value is able to be parsed by this type</returns>
        public bool CanParse(TextValue inputValue)
        {
            return _dataTypeDescriptor.CanParse(inputValue);
        }

        public bool IsPartialInputValid(TextValue inputValue)
        {
            return _dataTypeDescriptor.IsPartialInputValid(inputValue);
        }

        public bool IsReadOnly
        {
            get { return _access == AccessType.ReadOnly; }
        }

        public bool AllowSettingsCreationFromDefaultValues
        {
            get
            {
                // True only for read-write parameters that carry an initial value.
                return IsSetting && _initialValue != null;
            }
        }

        public bool IsSetting
        {
            get {return _access == AccessType.ReadWrite;}
        }

        public string MinimumString(string numberFormat, IFormatProvider provider)
        {
            // Non-numeric types give an empty string. Numeric types format the minimum's constant
            // value, so a minimum must be set.
            if (!(_dataTypeDescriptor is INumericDescriptor)) return string.Empty;
            return ((INumericDescriptor)_dataTypeDescriptor).Format(_minimum.ConstantValue, numberFormat, provider);
        }

        public string MaximumString(string numberFormat, IFormatProvider provider)
        {
            if (!(_dataTypeDescriptor is INumericDescriptor)) return string.Empty;
            return ((INumericDescriptor)_dataTypeDescriptor).Format(_maximum.ConstantValue, numberFormat, provider);
        }

        public virtual void Compare(ParameterDescriptor otherDescriptor, ISidDifferencesCallback sidDifferencesCallback)
        {
            List<ParameterDifferenceType> differences = new List<ParameterDifferenceType>();
            // Each check adds at most one kind of difference. The callback is called only when at
            // least one difference is found, with this descriptor passed first.
            if (!Equals(DataTypeDescriptor, otherDescriptor.DataTypeDescriptor))
            {
                differences.Add(ParameterDifferenceType.DataType);
            }

            if (Access != otherDescriptor.Access)
            {
                differences.Add(ParameterDifferenceType.AccessType);
            }

            if (IsHidden != otherDescriptor.IsHidden)
            {
                differences.Add(ParameterDifferenceType.Hidden);
            }

            if (ReadSecurityLevel != otherDescriptor.ReadSecurityLevel || WriteSecurityLevel != otherDescriptor.WriteSecurityLevel)
            {
                differences.Add(ParameterDifferenceType.Security);
            } 
            
            if (!(DataTypeDescriptor is EnumeratedIntegerDescriptor || otherDescriptor.DataTypeDescriptor is EnumeratedIntegerDescriptor))
            {
                //The min and max of enumerated types should not be considered a difference because they are almost always 0 and 2, and that is not useful information in comparing service keys
                if(!Equals(Minimum, otherDescriptor.Minimum) || !Equals(Maximum, otherDescriptor.Maximum))
                {
                    differences.Add(ParameterDifferenceType.RangeLimit);
                }

                // The expression check also sits inside the enumerated-type guard, so expression
                // changes on enumerated parameters are not reported either.
                if (!Equals(ExpressionDescriptor, otherDescriptor.ExpressionDescriptor))
                {
                    differences.Add(ParameterDifferenceType.Expression);
                }
            }

            if (differences.Count > 0)
            {
                sidDifferencesCallback.ParameterChanged(this, otherDescriptor, differences);
            }
        }

        /// <summary>
        /// Checks the range-limit dependencies first, then, for an expression, either the base
        /// parameter it names or the array's element type. The derive methods overwrite _minimum
        /// and _maximum, so limits read before this call can differ from those read after it.
        /// Returns false with a trace message on the first failed check.
        /// </summary>
        internal bool ValidateDependencies(IDictionary parameterDescriptors)
        {
            if ((_minimum != null && !_minimum.ValidateDependencies(parameterDescriptors))
                || (_maximum != null && !_maximum.ValidateDependencies(parameterDescriptors)))
            {
                Trace.WriteLine("Parameter " + Name.DisplayName + " has an invalid minimum or maximum dependency.");
                return false;
            }

            if (ExpressionDescriptor == null) return true;

            if (ExpressionDescriptor.ParameterName != null)
            {
                // The map is keyed by ParameterName; a lookup that finds nothing yields null,
                // which is reported as a reference outside the SID file.
                var baseParamDescriptor = ((ParameterDescriptor)parameterDescriptors[ExpressionDescriptor.ParameterName]);
                if (baseParamDescriptor == null)
                {
                    Trace.WriteLine(Name.DisplayName + " references parameter " + ExpressionDescriptor.ParameterName.DisplayName + " that is not in the SID file.");
                    return false;
                }
                // A computed parameter may be writable only when its base parameter is writable
                // too.
                if (baseParamDescriptor.IsReadOnly && !IsReadOnly)
                {
                    Trace.WriteLine("Computed Parameter " + Name.DisplayName + " is writeable but the base parameter isn't.");
                    return false;
                }

                DeriveRangeLimits(baseParamDescriptor);
            }
            else if (_dataTypeDescriptor is IArrayDescriptor)
            {
                DeriveArrayRangeLimits(((IArrayDescriptor)_dataTypeDescriptor).DeviceDataType);
            }

            return true;
        }

        private void DeriveRangeLimits(ParameterDescriptor baseDesc)
        {
            if (ExpressionDescriptor == null) return;

            // Each constant limit is replaced by the expression applied to the base parameter's
            // matching limit. For example, if the expression turns the base minimum into 25, and
            // 25 lies strictly between the data type's default minimum and maximum, the new
            // minimum is an inclusive 25. Limits that are not constant are left as they are.
            if (_minimum.IsConstant)
            {
                _minimum = DerivedRangeLimit(baseDesc.Minimum.ConstantValue, _dataTypeDescriptor.DefaultMinimumRangeLimit().ConstantValue);
            }

            if (_maximum.IsConstant)
            {
                _maximum = DerivedRangeLimit(baseDesc.Maximum.ConstantValue, _dataTypeDescriptor.DefaultMaximumRangeLimit().ConstantValue);
            }
        }

        /// <summary>
        /// Any exception while evaluating, or a result on or outside the default bounds, gives the
        /// supplied default instead. The returned limit is always inclusive.
        /// </summary>
        private RangeLimitDescriptor DerivedRangeLimit(TextValue baseRangeLimit, TextValue defaultRangeLimit)
        {
            TextValue newRangeLimit = defaultRangeLimit;
            try
            {
                var providedRangeLimit =  ExpressionDescriptor.Evaluate(baseRangeLimit, string.Empty, CultureInfo.InvariantCulture);
                if (providedRangeLimit.AsDouble() > _dataTypeDescriptor.DefaultMinimumRangeLimit().ConstantValue.AsDouble() && providedRangeLimit.AsDouble() < _dataTypeDescriptor.DefaultMaximumRangeLimit().ConstantValue.AsDouble())
                {
                    newRangeLimit = providedRangeLimit;   
                }
            }
            catch
            {}

            return new RangeLimitDescriptor(true, newRangeLimit);
        }

        /// <summary>
        /// For arrays, each constant limit is mapped back into the device data type and then
        /// forward again, so the stored limit becomes whatever the expression produces from a
        /// device-side value. An inverse that throws ArgumentOutOfRangeException is replaced by the
        /// device type's default limit before the forward step.
        /// </summary>
        private void DeriveArrayRangeLimits(IDataTypeDescriptor deviceDataType)
        {
            if (ExpressionDescriptor == null) return;

            if (_minimum != null && _minimum.IsConstant)
            {
                TextValue minDevice;
                try
                {
                    minDevice = ExpressionDescriptor.InverseEvaluate(_minimum.ConstantValue, CultureInfo.InvariantCulture, deviceDataType);
                }
                catch (ArgumentOutOfRangeException)
                {
                    minDevice = deviceDataType.DefaultMinimumRangeLimit().ConstantValue;
                }
                _minimum = new RangeLimitDescriptor(true, ExpressionDescriptor.Evaluate(minDevice, null, CultureInfo.InvariantCulture));
            }

            if (_maximum != null && _maximum.IsConstant)
            {
                TextValue maxDevice;
                try
                {
                    maxDevice = ExpressionDescriptor.InverseEvaluate(_maximum.ConstantValue, CultureInfo.InvariantCulture, deviceDataType);
                }
                catch (ArgumentOutOfRangeException)
                {
                    maxDevice = deviceDataType.DefaultMaximumRangeLimit().ConstantValue;
                }
                _maximum = new RangeLimitDescriptor(true, ExpressionDescriptor.Evaluate(maxDevice, null, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Null limits return the default, and non-constant limits are returned unchecked. A
        /// constant limit must parse as the data type: a read-only parameter falls back to the
        /// default when it does not, while a writable one throws.
        /// </summary>
        private RangeLimitDescriptor GetRangeLimit(RangeLimitDescriptor limit, RangeLimitDescriptor defaultLimit, string limitName)
        {
            if (limit == null)
                return defaultLimit;
            if (limit.IsConstant && !_dataTypeDescriptor.CanParse(limit.ConstantValue))
            {
                if (!IsReadOnly)
                {
                    throw new ArgumentException($"The {limitName} range limit is invalid");
                }
                return defaultLimit;
            }
            return limit;
        }

        private void FixComputedParamDataType()
        {
            // Scalar parameters with an expression are represented as single-precision floats,
            // whatever type they were declared with; array types keep their own descriptor.
            if (_expressionDescriptor != null && !(_dataTypeDescriptor is IArrayDescriptor))
            {
                _dataTypeDescriptor = new FloatDescriptor(FloatDescriptor.PrecisionEnum.Single);
            }
        }
    }
}
