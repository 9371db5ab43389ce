/*
 * Holds the communication addressing of a SID entry: an optional Servlink handle, CANopen
 * multiplexor and XCP address, each kept as a nullable number. It is built from the
 * CommunicationProperties XML element, from explicit values, or by Json.NET through the private
 * constructor, where opt-in serialization keeps only the three fields. InsertIntoSid and Write
 * emit the same child elements in the same order, and only for the values that are set. A parsed
 * element therefore round-trips through either output form.
 */
using System;
using System.Diagnostics;
using System.Xml;

using Newtonsoft.Json;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
	[Serializable, JsonObject(MemberSerialization.OptIn)]
	public class CommunicationProperties
	{
		#region Members

		[JsonProperty(PropertyName = "ServlinkHandle")]
		private uint? _servlinkHandle;

		[JsonProperty(PropertyName = "CanOpenMultiplexor")]
		private uint? _canOpenMultiplexor;

        [JsonProperty(PropertyName = "XCPAddress")]
        private uint? _xcpAddress;

		#endregion

		#region Constructors

		/// <summary>
		/// All three values are zero rather than absent, so every output path writes all three
		/// child elements.
		/// </summary>
		public static CommunicationProperties TestCommunicationProperties()
		{
			return new CommunicationProperties(0, 0, 0);
		}

		/// <summary>
		/// Text that is not a number and the case where none of the three values is present both
		/// surface as FormatException, which this method logs and turns into a null result.
		/// </summary>
		public static CommunicationProperties Parse(XmlNode communicationPropertiesNode)
		{
			try
			{
				return new CommunicationProperties(communicationPropertiesNode);
			}
			catch (FormatException ex)
			{
				Trace.WriteLine("FormatException in CommunicationProperties: " + ex.Message);
				return null;
			}
		}

		[JsonConstructor]
		private CommunicationProperties()
		{
		}

		public CommunicationProperties(XmlNode communicationPropertiesNode)
		{
			// A repeated child element of the same kind overwrites the value read from the earlier
			// one.
			foreach (XmlNode commNode in communicationPropertiesNode.ChildNodes)
			{
				if (commNode.Name.Equals("Servlink"))
				{
					foreach (XmlNode attribute in commNode.Attributes)
					{
						if (attribute.Name.Equals("Handle"))
						{
							this._servlinkHandle = XmlConvert.ToUInt32(attribute.Value);
						}
						else
						{
							Trace.WriteLine(string.Format("Unexpected attribute ({0}) in Servlink in SID file.", attribute.Name), "SID Parser");
						}
					}
				}
				else if (commNode.Name.Equals("CANopen"))
				{
					foreach (XmlNode attribute in commNode.Attributes)
					{
						if (attribute.Name.Equals("Multiplexor"))
						{
							this._canOpenMultiplexor = XmlConvert.ToUInt32(attribute.Value);
						}
						else
						{
							Trace.WriteLine(string.Format("Unexpected attribute ({0}) in CANopen in SID file.", attribute.Name), "SID Parser");
						}
					}
				}
                else if (commNode.Name.Equals("XCP"))
                {
                    foreach (XmlNode attribute in commNode.Attributes)
                    {
                        if (attribute.Name.Equals("Address"))
                        {
                            this._xcpAddress = XmlConvert.ToUInt32(attribute.Value);
                        }
                        else
                        {
                            Trace.WriteLine(string.Format("Unexpected attribute ({0}) in XCP in SID file.", attribute.Name), "SID Parser");
                        }
                    }
                }
                else
				{
					Trace.WriteLine(string.Format("Unexpected child node ({0}) in CommunicationProperties in SID file.", commNode.Name), "SID Parser");
				}
			}

			// At least one transport must be given; an element with only unknown children ends up
			// here.
			if (!this._servlinkHandle.HasValue && !this._canOpenMultiplexor.HasValue && !this._xcpAddress.HasValue)
			{
				throw new FormatException("Missing required communication properties");
			}
		}

		public CommunicationProperties(uint? servlinkHandle, uint? canOpenMultiplexor, uint? xcpAddress)
		{
			this._servlinkHandle = servlinkHandle;
			this._canOpenMultiplexor = canOpenMultiplexor;
            this._xcpAddress = xcpAddress;
		}

		/// <summary>
		/// Servlink-only shorthand: the CANopen multiplexor and XCP address stay null.
		/// </summary>
		public CommunicationProperties(uint servlinkHandle) : this(servlinkHandle, null, null)
		{
		}

		#endregion

		#region ToSid

		/// <summary>
		/// Builds the element detached, fills it, then appends it to parentNode and returns it. sid
		/// must be the document that owns parentNode, or XmlNode.AppendChild rejects the node.
		/// </summary>
		public XmlElement InsertIntoSid(XmlDocument sid, XmlElement parentNode)
		{
			XmlElement commPropParent = sid.CreateElement("CommunicationProperties");

			if (this._servlinkHandle.HasValue)
			{
				XmlElement servlinkNode = sid.CreateElement("Servlink");
				servlinkNode.SetAttribute("Handle", XmlConvert.ToString(this._servlinkHandle.Value));
				commPropParent.AppendChild(servlinkNode);
			}

			if (this._canOpenMultiplexor.HasValue)
			{
				XmlElement canOpenNode = sid.CreateElement("CANopen");
				canOpenNode.SetAttribute("Multiplexor", XmlConvert.ToString(this._canOpenMultiplexor.Value));
				commPropParent.AppendChild(canOpenNode);
			}

            if (this._xcpAddress.HasValue)
            {
                XmlElement xcpNode = sid.CreateElement("XCP");
                xcpNode.SetAttribute("Address", XmlConvert.ToString(this._xcpAddress.Value));
                commPropParent.AppendChild(xcpNode);
            }

			parentNode.AppendChild(commPropParent);
			return commPropParent;
		}
		#endregion

		#region Write

		public void Write(XmlTextWriter fileWriter)
		{
			Write("CommunicationProperties", fileWriter);
		}

		/// <summary>
		/// Lets the caller choose the wrapper element name, while the child elements match the ones
		/// the parser reads. The writer must be at a point where an element may start.
		/// </summary>
		public void Write(String elementName, XmlTextWriter fileWriter)
		{
			fileWriter.WriteStartElement(elementName);
			if (this._servlinkHandle.HasValue)
			{
				fileWriter.WriteStartElement("Servlink");
				fileWriter.WriteAttributeString("Handle", XmlConvert.ToString(this._servlinkHandle.Value));
				fileWriter.WriteEndElement();
			}

			if (this._canOpenMultiplexor.HasValue)
			{
				fileWriter.WriteStartElement("CANopen");
				fileWriter.WriteAttributeString("Multiplexor", XmlConvert.ToString(this._canOpenMultiplexor.Value));
				fileWriter.WriteEndElement();
			}

			if (this._xcpAddress.HasValue)
			{
				fileWriter.WriteStartElement("XCP");
				fileWriter.WriteAttributeString("Address", XmlConvert.ToString(this._xcpAddress.Value));
				fileWriter.WriteEndElement();
			}
			fileWriter.WriteEndElement();
		}

		#endregion

		#region Properties

		public uint? ServlinkHandle
		{
			get { return this._servlinkHandle; }
		}

		public uint? CANopenMultiplexor
		{
			get { return this._canOpenMultiplexor; }
		}

        public uint? XcpAddress
        {
            get { return this._xcpAddress; }
        }

		#endregion

		public override bool Equals(object other)
		{
			CommunicationProperties ocp = other as CommunicationProperties;
			// Nullable equality treats two nulls as equal and a null against any number as
			// unequal, so an absent value and a zero value differ.
			return ocp != null && this._servlinkHandle == ocp._servlinkHandle && this._canOpenMultiplexor == ocp._canOpenMultiplexor && this._xcpAddress == ocp._xcpAddress;
		}

		/// <summary>
		/// Lists only the Servlink and CANopen values that are set, joined by "; " when both are.
		/// For handle 5 and multiplexor 2 the result is "Servlink Handle: 5; CanOpen Multiplexor:
		/// 2", and it is empty when neither is set.
		/// </summary>
		public override string ToString()
		{
			string s = string.Empty;
			if (this._servlinkHandle != null)
			{
				s = "Servlink Handle: " + this._servlinkHandle;
			}
			if (this._canOpenMultiplexor != null)
			{
				if (this._servlinkHandle != null)
				{
					s += "; ";
				}
				s += "CanOpen Multiplexor: " + this._canOpenMultiplexor;
			}
			return s;
		}

		public override int GetHashCode()
		{
			// A null value hashes to zero, so the hash agrees with Equals, which compares the same
			// three fields.
			return this._servlinkHandle.GetHashCode() ^ this._canOpenMultiplexor.GetHashCode() ^ this._xcpAddress.GetHashCode();
		}
	}
}
