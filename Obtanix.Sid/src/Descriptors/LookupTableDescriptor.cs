/*
 * Describes a lookup table made of one output array and a set of index arrays, each index array
 * paired by position with a named input parameter. Two serialization paths exist. Json.NET uses
 * the attributed fields and the parameterless constructor. ISerializable uses GetObjectData and
 * the protected constructor, which share keys. The OnDeserialized callback then marks every index
 * array's type as monotonic restricted. Equality and the hash code are anchored on the output
 * array's name. Compare reports differences to a callback, and HasValidDependencies checks the
 * table against a dictionary of parameter descriptors keyed by ParameterName.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Obtanix.Sid.Descriptors
{
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class LookupTableDescriptor : IParameterDescriptor, ISerializable
   {
      [JsonProperty(PropertyName = "OutputArrayDescriptor")]
      readonly ParameterDescriptor _outputArrayDescriptor;
      [JsonProperty(PropertyName = "IndexArrayDescriptors")]
      readonly ParameterDescriptor[] _indexArrayDescriptors;
      [JsonProperty(PropertyName = "InputParameterNames")]
      readonly ParameterName[] _inputParameterNames;

      public LookupTableDescriptor(ParameterDescriptor outputArrayDescriptor,
                                    ParameterDescriptor[] indexArrayDescriptors,
                                    ParameterName[] inputParameterNames)
      {
         _outputArrayDescriptor = outputArrayDescriptor;
         _indexArrayDescriptors = indexArrayDescriptors;
         _inputParameterNames = inputParameterNames;
      }

      [JsonConstructor]
      public LookupTableDescriptor()
      {}

      protected LookupTableDescriptor(SerializationInfo info, StreamingContext context)
      {
         // The key "_indexInputParameterNames" differs from the field name but matches the key
         // written in GetObjectData, so the two must be changed together.
         _inputParameterNames = (ParameterName[])info.GetValue("_indexInputParameterNames", typeof(ParameterName[]));
         _outputArrayDescriptor = (ParameterDescriptor)info.GetValue("_outputArrayDescriptor", typeof(ParameterDescriptor));
         _indexArrayDescriptors = (ParameterDescriptor[])info.GetValue("_indexArrayDescriptors", typeof(ParameterDescriptor[]));
      }

      [OnDeserialized]
      void EnsureIndicesAreMonotonicRestricted(StreamingContext context)
      {
         // Runs after either deserializer has filled the fields. Every index descriptor's
         // DataTypeDescriptor must be an IArrayDescriptor or the cast throws; a null index array
         // makes Array.ForEach throw ArgumentNullException.
         System.Array.ForEach(_indexArrayDescriptors, indexDesc => ((IArrayDescriptor)indexDesc.DataTypeDescriptor).IsMonotonicRestricted = true);
      }

      public void GetObjectData(SerializationInfo info, StreamingContext context)
      {
         info.AddValue("_outputArrayDescriptor", _outputArrayDescriptor);
         info.AddValue("_indexArrayDescriptors", _indexArrayDescriptors);
         info.AddValue("_indexInputParameterNames", _inputParameterNames);
      }

      #region IParameterDescriptor Members

      /// <summary>
      /// The table has no name of its own; the output array's name stands for the whole table.
      /// </summary>
      public ParameterName Name
      {
         get
         {
            return _outputArrayDescriptor.Name;
         }
      }

      public int IndexCount
      {
         get
         {
            return _indexArrayDescriptors.Length;
         }
      }

      public ParameterDescriptor OutputArrayDescriptor
      {
         get
         {
            return _outputArrayDescriptor;
         }
      }

      public ParameterDescriptor[] IndexArrayDescriptors
      {
         get
         {
            return _indexArrayDescriptors;
         }
      }

      public ParameterName[] InputParameterNames
      {
         get
         {
            return _inputParameterNames;
         }
      }

      /// <summary>
      /// Builds a new array on each call, with the output first and the index arrays after it in
      /// their order. For example, two index arrays give [output, index0, index1].
      /// </summary>
      public ParameterDescriptor[] LookupTableArrayDescriptors
      {
         get
         {
            ParameterDescriptor[] arrays = new ParameterDescriptor[1 + _indexArrayDescriptors.Length];

            arrays[0] = _outputArrayDescriptor;

            for (int i = 0; i < _indexArrayDescriptors.Length; i++)
            {
               arrays[i + 1] = _indexArrayDescriptors[i];
            }

            return arrays;
         }
      }



        /// <summary>
        /// Multiplies the index array sizes and compares the product with the output size. For
        /// example, index sizes 4 and 5 give 20: an output of size 20 yields false, while size 9
        /// yields true. With no index arrays, the product stays 1.
        /// </summary>
        public bool IsRangeIndexing
        {
            get
            {
                int produced = 1;
                foreach (ParameterDescriptor ipdIndex in _indexArrayDescriptors)
                {
                    produced *= ((IArrayDescriptor)ipdIndex.DataTypeDescriptor).Size;
                }

                return ((IArrayDescriptor)_outputArrayDescriptor.DataTypeDescriptor).Size != produced;
            }
        }

        /// <summary>
        /// Checks to see if any of the Lut sub parameters are hidden
        /// </summary>
        public bool IsHidden
        {
            get
            {
                // Checks the output and every index array; one hidden sub array is enough to make
                // the table hidden.
                foreach (ParameterDescriptor parameterDescriptor in LookupTableArrayDescriptors)
                {
                    if (parameterDescriptor.IsHidden)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        #endregion
        #region ILutArrayDescriptor Members

        public bool SupportsTextSearch
      {
         get 
         { 
            return false; 
         } 
      }

      /// <summary>
      /// True only when the table is a setting, and the output is either not a setting or has an
      /// initial value, and every index array that is a setting has an initial value. If no index
      /// array is a setting, All over the empty sequence returns true. For example, an output that
      /// is a setting with a null initial value gives false.
      /// </summary>
      public bool AllowSettingsCreationFromDefaultValues
      {
         get
         {
            if (IsSetting)
            {

               if (!_outputArrayDescriptor.IsSetting || _outputArrayDescriptor.InitialValue != null)
               {
                  return _indexArrayDescriptors.Where(array => (array.IsSetting)).All(array => (array.InitialValue != null));
               }
            }
            return false;
         }
      }

      public bool IsSetting
      {
         get
         {
            // The table counts as a setting if the output or any index array is one.
            return _outputArrayDescriptor.IsSetting || _indexArrayDescriptors.Any(arrayDescriptor => arrayDescriptor.IsSetting);
         }
      }
      #endregion
      #region IBaseDataTypeDescriptor implementation

      public override string ToString()
      {
         return _outputArrayDescriptor.Name.DisplayName;
      }

      /// <summary>
      /// The hash uses only the output name. This stays consistent with Equals, which rejects
      /// tables whose output names differ.
      /// </summary>
      public override int GetHashCode()
      {
        return _outputArrayDescriptor.Name.GetHashCode();
      }
      /// <summary>
      /// Objects that are not LookupTableDescriptor fall back to object.Equals. Otherwise the
      /// output name and descriptor must match and the input name counts must be equal. Then each
      /// of the other table's index arrays is looked up in this table by display name, not by
      /// position, and its data type is compared.
      /// </summary>
      public override bool Equals(object obj)
      {
         LookupTableDescriptor otherLookupTable = obj as LookupTableDescriptor;
         if (otherLookupTable == null)
            return base.Equals(obj);

         if (!_outputArrayDescriptor.Name.Equals(otherLookupTable._outputArrayDescriptor.Name))
            return false;
         // This resolves to the static object.Equals, which handles null on either side before
         // calling the instance Equals.
         if (!Equals(_outputArrayDescriptor, otherLookupTable._outputArrayDescriptor))
            return false;
         if (!(_inputParameterNames.Length == otherLookupTable._inputParameterNames.Length))
            return false;
         for (int i = 0; i < otherLookupTable._indexArrayDescriptors.Length; i++)
         {
            IArrayDescriptor arrayDescriptor = GetIndexArray(otherLookupTable._indexArrayDescriptors[i].Name.DisplayName);
            if (arrayDescriptor == null)
               return false;
            if (!arrayDescriptor.Equals(otherLookupTable._indexArrayDescriptors[i].DataTypeDescriptor))
               return false;
         }
         return true;         
      }

      /// <summary>
      /// Nested differences are collected in a local SidDifferenceCallback, not the caller's
      /// callback. Index arrays are paired by position. A different count, or a name mismatch at
      /// any position, adds DataType, and a name mismatch also stops the index loop. The combined
      /// list is de-duplicated, and the caller's callback runs only if something differs.
      /// </summary>
      public void Compare(LookupTableDescriptor otherDescriptor, ISidDifferencesCallback sidDifferencesCallback)
      {
         SidDifferenceCallback sdc = new SidDifferenceCallback();
         List<ParameterDifferenceType> differences = new List<ParameterDifferenceType>();
         if (otherDescriptor.IndexArrayDescriptors.Length != IndexArrayDescriptors.Length)
         {
            differences.Add(ParameterDifferenceType.DataType);
         }
         else
         {
            int i = 0;
            foreach (ParameterDescriptor indexArrayDescriptor in IndexArrayDescriptors)
            {
               ParameterDescriptor otherArrayDescriptor = otherDescriptor.IndexArrayDescriptors[i];
               if (Equals(indexArrayDescriptor.Name, otherArrayDescriptor.Name))
               {
                  indexArrayDescriptor.Compare(otherArrayDescriptor, sdc);
               }
               else
               {
                  differences.Add(ParameterDifferenceType.DataType);
                  break;
               }
               i++;
            }
         }
         if (Equals(OutputArrayDescriptor.Name, otherDescriptor.OutputArrayDescriptor.Name))
         {
            OutputArrayDescriptor.Compare(otherDescriptor.OutputArrayDescriptor, sdc);
         }
         else
         {
            differences.Add(ParameterDifferenceType.DataType);
         }
         differences.AddRange(sdc.Differences);
         if (differences.Count > 0)
         {
            sidDifferencesCallback.ParameterChanged(this, otherDescriptor, differences.Distinct());
         }
      }

      /// <summary>
      /// Checks run in a fixed order and the first failure returns false, usually after a trace.
      /// The order is: output dependencies, equal counts of index arrays and input names, then, for
      /// each input, that it exists, that its type matches, and that the index array's own
      /// dependencies are valid.
      /// </summary>
      internal bool HasValidDependencies(IDictionary parameterDescriptors)
      {
         // are dependencies in parameter adjustments valid?
         if (!_outputArrayDescriptor.ValidateDependencies(parameterDescriptors))
            return false;

         // The count check must come before the loop, because the loop indexes
         // _inputParameterNames with the index array positions.
         if (_indexArrayDescriptors.Length != _inputParameterNames.Length)
         {
            Trace.WriteLine("Lookup table " + Name + " has an inconsistent count of inputs and index arrays", "SID");
            return false;
         }

         for (int iInput = 0; iInput < _indexArrayDescriptors.Length; iInput++)
         {
            // is every input we reference defined?
            if (!parameterDescriptors.Contains(_inputParameterNames[iInput]))
            {
               Trace.WriteLine("Lookup table " + Name + " references undefined input " + _inputParameterNames[iInput], "SID");
               return false;
            }

            // is the index array the same type (int/float) that the input it's referencing?
            if (!AreSameDataType(_indexArrayDescriptors[iInput], (ParameterDescriptor)parameterDescriptors[_inputParameterNames[iInput]]))
            {
               Trace.WriteLine("Lookup table " + Name + " input type and array type aren't the same.", "SID");
               return false;
            }

            // check the dependencies inside the input arrays
            if (!_indexArrayDescriptors[iInput].ValidateDependencies(parameterDescriptors))
               return false;
         }

         return true;
      }

      /// <summary>
      /// Compares the runtime type of the index array's element descriptor with the input's
      /// descriptor type. A pair where both sides have an expression descriptor also passes.
      /// </summary>
      bool AreSameDataType(ParameterDescriptor indexArray, ParameterDescriptor inputParam)
      {
         return ((IArrayDescriptor)indexArray.DataTypeDescriptor).DataTypeDescriptor.GetType() == inputParam.DataTypeDescriptor.GetType() ||
                (
                  indexArray.ExpressionDescriptor != null && inputParam.ExpressionDescriptor != null
                );
      }

      /// <summary>
      /// Linear search by display name that returns the first match, or null when no index array
      /// has that name.
      /// </summary>
      IArrayDescriptor GetIndexArray(string arrayName)
      {
         foreach (ParameterDescriptor indexArray in _indexArrayDescriptors)
            if (indexArray.Name.DisplayName == arrayName)
               return (IArrayDescriptor) indexArray.DataTypeDescriptor;

         return null;
      }

      #endregion
   }
}
