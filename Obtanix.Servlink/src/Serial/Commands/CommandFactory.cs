/*
 * Turns a JSON string into a typed command object. CreateCommand reads the integer
 * CommandIdentifier field, casts it to CommandBase.CommandId and looks up the Type registered for
 * it. It then deserializes the whole string into that type by invoking the generic
 * DeserializeCommand through reflection. The map is filled once in the constructor, so an
 * identifier without an entry cannot be created. Any failure while parsing, looking up or
 * deserializing is written to Trace and yields null rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obtanix.Servlink.Serial.Commands
{
    internal class CommandFactory
    {
        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so each identifier can be registered only
        /// once.
        /// </summary>
        private IDictionary<CommandBase.CommandId, Type> _commandMap = new Dictionary<CommandBase.CommandId, Type>();

        public CommandFactory()
        {
            // Add command handler classes here if you add new ones.
            _commandMap.Add(CommandBase.CommandId.Initialize, typeof(Initialize));
            _commandMap.Add(CommandBase.CommandId.OpenSession, typeof(OpenSession));
            _commandMap.Add(CommandBase.CommandId.CloseSession, typeof(CloseSession));
            _commandMap.Add(CommandBase.CommandId.ReconnectSession, typeof(ReconnectSession));
            _commandMap.Add(CommandBase.CommandId.ExchangeMessages, typeof(ExchangeMessages));
            _commandMap.Add(CommandBase.CommandId.MessagesExchanged, typeof(MessagesExchanged));
            _commandMap.Add(CommandBase.CommandId.AbortMessageExchanges, typeof(AbortMessageExchanges));
            _commandMap.Add(CommandBase.CommandId.SessionConnected, typeof(SessionConnected));
            _commandMap.Add(CommandBase.CommandId.Reconnecting, typeof(Reconnecting));
            _commandMap.Add(CommandBase.CommandId.BaudRateChanged, typeof(BaudRateChanged));
            _commandMap.Add(CommandBase.CommandId.DiagnosticEvent, typeof(DiagnosticEvent));
            _commandMap.Add(CommandBase.CommandId.OwnershipAcquired, typeof(OwnershipAcquired));
        }

        public CommandBase CreateCommand(string json)
        {
            try
            {
                var jsonObject = JObject.Parse(json);

                var commandId = jsonObject["CommandIdentifier"].Value<int>();
                // The cast accepts any int, even one with no named enum member; the dictionary
                // lookup below then rejects it.
                CommandBase.CommandId id = (CommandBase.CommandId)commandId;

                // An unregistered id throws KeyNotFoundException here, which the catch below turns
                // into a null result.
                return (CommandBase)CallGenericMethod(_commandMap[id], json);
            }
            catch (Exception e)
            {
                Trace.WriteLine(string.Format("Failed to create command from JSON: {0}", e));
            }

            return null;
        }

        /// <summary>
        /// Deserializes the JSON string into a command object of the given type.
        /// </summary>
        static T DeserializeCommand<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public object CallGenericMethod( Type type, string input)
        {
            // DeserializeCommand is private and static, hence the NonPublic and Static flags;
            // MakeGenericMethod closes it over the runtime type.
            var method = typeof(CommandFactory).GetMethod(nameof(DeserializeCommand), BindingFlags.NonPublic | BindingFlags.Static)
                .MakeGenericMethod(new[] { type });

            var parameters = new[] { input };

            return method.Invoke(null, parameters);
        }
    }
}
