/*
 * Folds security elements, each with an Operation and a Level attribute, into running ReadLevel
 * and WriteLevel values that start at 0. Parse may be called for several elements on one instance.
 * Levels only rise, and WriteLevel is kept at least as high as ReadLevel. The context string only
 * labels trace messages.
 */
using System;
using System.Diagnostics;
using System.Xml;

#pragma warning disable 1591

namespace Obtanix.Sid
{
    internal class SecurityParser
    {
        private readonly string _context;

        public SecurityParser(string context)
        {
            _context = context;
        }

        public void Parse(XmlNode securityNode)
        {
            // An element without Operation falls into the unsupported branch, and a missing Level
            // counts as 0.
            string operation = string.Empty;
            var level = 0;

            foreach (XmlNode attribute in securityNode.Attributes)
            {
                if (attribute.Name.Equals("Operation"))
                {
                    operation = attribute.Value;
                }
                else if(attribute.Name.Equals("Level"))
                {
                    level = XmlConvert.ToInt32(attribute.Value);
                }
                else
                {
                    Trace.WriteLine($"Unexpected security attribute ({attribute.Name}) in {_context} in SID file.", "SID Parser");
                }
            }

            if (operation.Equals("Read"))
            {
                // Example: Read level 3 after Write level 1 gives ReadLevel 3 and lifts WriteLevel
                // to 3.
                ReadLevel = Math.Max(ReadLevel, level);
                WriteLevel = Math.Max(ReadLevel, WriteLevel);
            }
            else if (operation.Equals("Write"))
            {
                // Example: Write level 2 with ReadLevel 5 gives WriteLevel 5.
                WriteLevel = Math.Max(WriteLevel, Math.Max(ReadLevel, level));
            }
            else
            {
                Trace.WriteLine($"Unsupported Security Operation ({operation}) in ({_context}) in SID file.", "SID Parser");
            }
        }

        public int WriteLevel { get; private set; }

        public int ReadLevel { get; private set; }
    }
}
