/*
 * Turns a BitVector XML node into an integer data type and, as a side effect, into one boolean
 * parameter descriptor per bit element. The constructor fixes the base parameter's name, access,
 * initial value, security levels and non-volatile group, and every generated bit descriptor
 * inherits them. ParseDataType reads Size and IsSigned before it walks the element children, so
 * each bit descriptor is built with the signedness already set. ParseBitNode appends those
 * descriptors to the caller's list, and the returned IntegerDescriptor describes the whole vector.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.Sid
{
    internal class BitVectorParser
    {
        private XmlNode _dataTypeNode;                              
        private readonly string _baseParameterName;          
        private readonly AccessType _access;                       
        private readonly TextValue _baseInitialValue;            
        private readonly int _readSecurityLevel;                    
        private readonly int _writeSecurityLevel;                  
        private readonly uint _nonVolatileGroupNumber;               
        /// <summary>
        /// The list belongs to the caller: ParseDataType clears and refills it, and the caller
        /// reads the bit descriptors through its own reference.
        /// </summary>
        private readonly List<ParameterDescriptor> _parameterDescriptors;  
        private int _size;                                                 
        /// <summary>
        /// Signed unless IsSigned says otherwise; like _size it is not reset, so it keeps its value
        /// across ParseDataType calls on the same instance.
        /// </summary>
        private bool _isSigned = true;                                     
        
        public BitVectorParser(string baseParameterName, AccessType access, TextValue baseInitialValue,
                               int readSecurityLevel, int writeSecurityLevel, uint nonVolatileGroupNumber,
                               List<ParameterDescriptor> parameterDescriptors)
        {
            _baseParameterName = baseParameterName;
            _access = access;
            _baseInitialValue = baseInitialValue;
            _readSecurityLevel = readSecurityLevel;
            _writeSecurityLevel = writeSecurityLevel;
            _nonVolatileGroupNumber = nonVolatileGroupNumber;
            _parameterDescriptors = parameterDescriptors;
        }

        public IDataTypeDescriptor ParseDataType(XmlNode dataTypeNode)
        {
            _dataTypeNode = dataTypeNode;

            //
            // Clear the list to make sure that any prior parsed descriptors are removed.
            //
            _parameterDescriptors.Clear();

            foreach (XmlNode attributeNode in _dataTypeNode.Attributes)
            {
                if (attributeNode.Name.Equals("Size"))
                {
                    // XmlConvert.ToInt32 throws on non-numeric text, and that exception propagates
                    // to the caller.
                    _size = XmlConvert.ToInt32(attributeNode.Value);
                }
                else if (attributeNode.Name.Equals("IsSigned"))
                {
                    // bool.Parse accepts only "true" or "false", in any letter case, and throws on
                    // anything else.
                    _isSigned = bool.Parse(attributeNode.Value);
                }
                else
                {
                    Trace.WriteLine("Unexpected attribute in BitVector definition.", "SID Parser");
                }
            }

            // A missing Size leaves _size at 0, so it is rejected here before any bit is parsed.
            if (_size <= 0)
            {
                throw new XmlException("Unsupported BitVector size");
            }

            //
            // Parse the bit nodes
            //
            foreach (XmlNode bitNode in dataTypeNode.ChildNodes)
            {
                // Skips whitespace, comments and other non-element nodes between bit elements.
                if (bitNode.NodeType != XmlNodeType.Element) continue;
                ParseBitNode(bitNode);
            }
            return new IntegerDescriptor(_size, _isSigned);
        }

        /// <summary>
        /// Example: base "Flags" with Name "Ready" and Position 3 adds a parameter named
        /// "Flags-Ready" whose field descriptor refers to parameter Flags at position 3.
        /// </summary>
        private void ParseBitNode(XmlNode bitNode)
        {
            string name = null;
            int position = 0;
            // Tracked separately because 0 is a valid position and cannot mark an absent
            // attribute.
            bool hasPosition = false;
            foreach (XmlNode attributeNode in bitNode.Attributes)
            {
                if (attributeNode.Name.Equals("Name"))
                {
                    name = _baseParameterName + "-" + attributeNode.Value;
                }
                else if (attributeNode.Name.Equals("Position"))
                {
                    position = XmlConvert.ToInt32(attributeNode.Value);
                    hasPosition = true;
                }
                else
                {
                    Trace.WriteLine("Unexpected attribute in BitNode definition.", "SID Parser");
                }
            }

            if (name == null || !hasPosition)
            {
                throw new XmlException("Missing required attribute(s)");
            }

            IBitFieldDataTypeDescriptor bitFieldDescriptor =
                new BitFieldBooleanDescriptor(_isSigned, new ParameterName(_baseParameterName), position);
            // With AccessType.None no initial value is derived; otherwise the bit's value is
            // extracted from the base initial value and keeps its culture.
            TextValue bitFieldInitialValue = (_access == AccessType.None) ? null :
                        new TextValue(bitFieldDescriptor.ExtractFieldValue(_baseInitialValue), _baseInitialValue.CultureInfo);

            // Bit parameters get handle 0 and no address, and are passed false for hidden.
            ParameterDescriptor parameterDescriptor = new ParameterDescriptor(name, new CommunicationProperties(0u, null, null), null, _access, false, bitFieldDescriptor, _readSecurityLevel,
                                              _writeSecurityLevel, bitFieldInitialValue, null, null, null, null,
                                              _nonVolatileGroupNumber);
            _parameterDescriptors.Add(parameterDescriptor);
        }
    }
}
