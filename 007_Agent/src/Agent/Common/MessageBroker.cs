/*
 * Holds the process-wide logger and wraps Json.NET serialization. LogMessage writes incoming agent
 * messages to the log. For SetParameters and OpenImage messages, it replaces the name, birth date
 * and gender fields with placeholders before logging.
 */
using BitFactory.Logging;
using Newtonsoft.Json;

using Agent.Common.Models;

namespace Agent.Common
{
    public static class MessageBroker
    {
        /// <summary>
        /// Must be assigned before Deserialize or LogMessage run, since they call it without a null
        /// check.
        /// </summary>
        public static CompositeLogger Logger { get; set; }

        public static string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static T Deserialize<T>(string input)
        {
            // On failure the result stays default(T), which is null for reference types, and the
            // error is logged at info level.
            var data = default(T);
            try
            {
                data = JsonConvert.DeserializeObject<T>(input);
            }
            catch (System.Exception e)
            {
                Logger.LogInfo("Could not deserialize input. Error: " + e.Message);
            }

            return data;
        }

        public static void LogMessage(string behaviorName, AgentMessage message, string data)
        {
            if (message.Message == "SetParameters")
            {
                // The redacted object is re-serialized and logged in place of the original data,
                // so the original text of these two message types never reaches the log.
                var parameters = Deserialize<AcquisitionParameters>(message.Data);
                parameters.FirstName = "REDACTED";
                parameters.LastName = "REDACTED";
                parameters.DateOfBirth = 0;
                parameters.Gender = "REDACTED";

                var logData = new AgentMessage
                {
                    Message = message.Message,
                    Data = MessageBroker.Serialize(parameters)
                };

                Logger.LogInfo($"{behaviorName} Messaged: " + Serialize(logData));
                return;
            }

            if (message.Message == "OpenImage")
            {
                var image = Deserialize<OpenImage>(message.Data);
                image.FirstName = "REDACTED";
                image.LastName = "REDACTED";
                image.DateOfBirth = 0;
                image.Gender = "REDACTED";

                var logData = new AgentMessage
                {
                    Message = message.Message,
                    Data = MessageBroker.Serialize(image)
                };

                Logger.LogInfo($"{behaviorName} Messaged: " + Serialize(logData));
                return;
            }


            // Other messages log the separate data argument as passed, not message.Data.
            Logger.LogInfo(behaviorName + " Messaged: " + data);
        }
    }
}
