// Error replies of the stand-in for the Moodle REST web service (state kept in memory), for the
// functions the client in src/ExternalServices/Moodle.cs calls.

using System;
using System.Text.Json.Nodes;

namespace MoodleStub
{
    /// <summary>
    /// A Moodle error, sent back as {"exception":..,"errorcode":..,"message":..} with HTTP 200.
    /// </summary>
    public class MoodleException : Exception
    {
        public MoodleException(string exceptionName, string errorCode, string message)
            : base(message)
        {
            ExceptionName = exceptionName;
            ErrorCode = errorCode;
        }

        public string ExceptionName { get; }

        public string ErrorCode { get; }

        public static MoodleException InvalidParameter(string detail)
        {
            return new MoodleException("invalid_parameter_exception", "invalidparameter",
                "Invalid parameter value detected (" + detail + ")");
        }

        public JsonObject ToJson()
        {
            return new JsonObject
            {
                ["exception"] = ExceptionName,
                ["errorcode"] = ErrorCode,
                ["message"] = Message
            };
        }
    }
}
