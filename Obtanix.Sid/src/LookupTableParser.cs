/*
 * Builds a lookup table descriptor from one LookupTable element. ParseTable reads the output array
 * name and, from each Index child, an index array name and an input parameter name. It then checks
 * these against descriptors already collected and adds a LookupTableDescriptor to the shared table
 * only if every check passes. Each failing step traces a message and returns false, which stops
 * the chain without adding anything. Referenced arrays and parameters must appear earlier in the
 * SID file, because only descriptors already in the dictionaries are found.
 */
#region Using Directives

using System.Collections;
using System.Collections.Generic;
using System;
using System.Xml;

using Obtanix.Sid.Descriptors;

#endregion

namespace Obtanix.Sid
{
	public class LookupTableParser
	{
		private readonly XmlNode _tableNode;
		private ParameterName _outputArrayName;
		private ParameterDescriptor _outputArrayDescriptor;
		/// <summary>
		/// Filled by ValidateIndexArrayNames in the same order as _indexArrayNames, so position i
		/// in every list refers to the same Index element.
		/// </summary>
		private readonly List<ParameterDescriptor> _indexArrayDescriptors = new List<ParameterDescriptor>(2);
		private readonly List<ParameterName> _inputParameterNames = new List<ParameterName>(2);
		private readonly List<ParameterName> _indexArrayNames = new List<ParameterName>(2);
		private readonly Hashtable _arrayDescriptors;
		private readonly Hashtable _paramDescriptors;
		private readonly Hashtable _lookupTableDescriptors;

		public LookupTableParser(XmlNode tableNode, Hashtable lookupTableDescriptors, Hashtable arrayDescriptors, Hashtable paramDescriptors)
		{
			_tableNode = tableNode;
			_arrayDescriptors = arrayDescriptors;
			_paramDescriptors = paramDescriptors;
			_lookupTableDescriptors = lookupTableDescriptors;
		}

		public void ParseTable()
		{
			if (!Parse())
			{
				return;
			}

			if (!ValidateLookupTable())
			{
				return;
			}

			// Index array descriptors and input names are passed in matching order.
			var lookupTableDescriptor = new LookupTableDescriptor(_outputArrayDescriptor, _indexArrayDescriptors.ToArray(), _inputParameterNames.ToArray());
			_lookupTableDescriptors.Add(lookupTableDescriptor.Name, lookupTableDescriptor);
		}

		private bool Parse()
		{
			foreach (XmlNode childNode in _tableNode.Attributes)
			{
				if (childNode.Name.Equals("OutputArray"))
				{
					_outputArrayName = new ParameterName(childNode.Value);
				}
				else
				{
					System.Diagnostics.Trace.WriteLine($"Unexpected attribute ({childNode.Name}) in Lookup Table ({_outputArrayName}) in SID file.", "SID Parser");
				}
			}

			// Without an OutputArray attribute nothing else can be checked, so the table is
			// abandoned.
			if (_outputArrayName == null)
			{
				System.Diagnostics.Trace.WriteLine("Missing output array name attribute in Lookup Table definition in SID file.", "SID Parser");
				return false;
			}

			foreach (XmlNode childNode in _tableNode.ChildNodes)
			{
				if (childNode.Name.Equals("Index"))
				{
					// One malformed Index element abandons the whole table.
					if (!ParseIndex(childNode))
					{
						return false;
					}
				}
				else
				{
					System.Diagnostics.Trace.WriteLine($"Unsupported Element ({childNode.Name}) found in Namespace ({_outputArrayName}) in SID file.", "SID Parser");
				}
			}
			return true;
		}

		private bool ParseIndex(XmlNode indexNode)
		{
			string indexName = null;
			string inputParameterName = null;

			foreach (XmlNode childNode in indexNode.Attributes)
			{
				if (childNode.Name.Equals("Name"))
				{
					indexName = childNode.Value;
				}
				else if (childNode.Name.Equals("Input"))
				{
					inputParameterName = childNode.Value;
				}
				else
				{
					System.Diagnostics.Trace.WriteLine($"Unexpected Lookup Table Index attribute ({childNode}) in Lookup Table ({_outputArrayName}) in SID file.", "SID Parser");
				}
			}
			if (indexName == null ||
				inputParameterName == null)
			{
				System.Diagnostics.Trace.WriteLine($"Missing attribute(s) in Lookup Table Index definition in Lookup Table ({_outputArrayName}) in SID file.", "SID Parser");
				return false;
			}

			// Both names are added together so the two lists stay aligned.
			_indexArrayNames.Add(new ParameterName(indexName));
			_inputParameterNames.Add(new ParameterName(inputParameterName));
			return true;
		}

		private bool ValidateLookupTable()
		{
			if (_arrayDescriptors.ContainsKey(_outputArrayName))
			{
				_outputArrayDescriptor = (ParameterDescriptor)_arrayDescriptors[_outputArrayName];
			}
			else
			{
				System.Diagnostics.Trace.WriteLine($"Cannot find Lookup Table output array ({_outputArrayName}) in SID file.", "SID Parser");
				return false;
			}

			// At least one Index element is required.
			if (_indexArrayNames.Count < 1)
			{
				System.Diagnostics.Trace.WriteLine($"Incomplete lookup table definition in Lookup Table ({_outputArrayName}) in SID file.", "SID Parser");
				return false;
			}

			if(!ValidateIndexArrayNames())
			{
				return false;
			}

			if (!ValidateArraySizes())
			{
				return false;
			}

			if (!ValidateInputNames())
			{
				return false;
			}

			return true;
		}

		private bool ValidateIndexArrayNames()
		{
			foreach(ParameterName indexArrayName in _indexArrayNames)
			{
				// Hashtable's indexer returns null for a missing key, so an undefined name fails
				// the type pattern. Each accepted index array is marked monotonic-restricted right
				// away, even if a later check rejects the table.
				if(_arrayDescriptors[indexArrayName] is ParameterDescriptor paramDescriptor)
				{
					((IArrayDescriptor)paramDescriptor.DataTypeDescriptor).IsMonotonicRestricted = true;
					_indexArrayDescriptors.Add(paramDescriptor);
				}
				else
				{
					System.Diagnostics.Trace.WriteLine($"Lookup Table Index ({indexArrayName}) was not defined prior to defining Lookup Table ({_outputArrayName}) in SID file.", "SID Parser");
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// The output size must equal either the product of the index array sizes or the product of
		/// each size minus one. For example, index arrays of 5 and 4 elements allow an output of 20
		/// or 12, and a single index of 5 allows 5 or 4.
		/// </summary>
		private bool ValidateArraySizes()
		{
			int minSize = 1;
			int maxSize = 1;
			foreach (ParameterDescriptor indexArrayDescriptor in _indexArrayDescriptors)
			{
				minSize *= ((IArrayDescriptor)indexArrayDescriptor.DataTypeDescriptor).Size;
				maxSize *= (((IArrayDescriptor)indexArrayDescriptor.DataTypeDescriptor).Size - 1);
			}
			if (((IArrayDescriptor)_outputArrayDescriptor.DataTypeDescriptor).Size != minSize && 
				((IArrayDescriptor)_outputArrayDescriptor.DataTypeDescriptor).Size != maxSize)
			{
				System.Diagnostics.Trace.WriteLine($"Lookup Table Output ({_outputArrayName}) is not of the proper size for the defined Lookup Table Index(s) in the SID file.", "SID Parser");
				return false;
			}

			return true;
		}

		private bool ValidateInputNames()
		{
			foreach(ParameterName inputParameterName in _inputParameterNames)
			{
				// Every input must already be a parameter in the parameter dictionary.
				if (inputParameterName != null && !_paramDescriptors.ContainsKey(inputParameterName))
				{
					System.Diagnostics.Trace.WriteLine($"Lookup Table Input ({inputParameterName}) was not defined prior to defining Lookup Table ({_outputArrayName}) in SID file.", "SID Parser");
					return false;
				}
			}
			return true;
		}
	}
}
