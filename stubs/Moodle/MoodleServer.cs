// Host of the stand-in for the Moodle REST web service (state kept in memory), for the functions
// the client in src/ExternalServices/Moodle.cs calls.

using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace MoodleStub
{
    /// <summary>
    /// Builds the app that answers /webservice/rest/server.php (GET and POST, parameters from the
    /// query string and from a form body, the form winning on a clash).
    /// </summary>
    public static class MoodleServer
    {
        public const string DefaultToken = "moodle-token";
        public const string EndpointPath = "/webservice/rest/server.php";

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// Builds (does not start) the app from command-line style args: --urls, --token (or the
        /// configuration key "Token"; default "moodle-token") and --grades (a grade items file).
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ApplicationName = typeof(MoodleServer).Assembly.GetName().Name
            });
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

            string token = builder.Configuration["Token"];
            if (string.IsNullOrEmpty(token))
            {
                token = DefaultToken;
            }

            MoodleState state = new MoodleState();
            string gradesPath = builder.Configuration["Grades"];
            if (!string.IsNullOrEmpty(gradesPath))
            {
                state.LoadGradeItems(gradesPath);
            }
            builder.Services.AddSingleton(state);

            WebApplication app = builder.Build();
            RequestDelegate handler = context => HandleAsync(context, state, token);
            app.MapMethods(EndpointPath, new[] { "GET", "POST" }, handler);
            return app;
        }

        private static async Task HandleAsync(HttpContext context, MoodleState state, string token)
        {
            string body;
            try
            {
                List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
                foreach (KeyValuePair<string, StringValues> query in context.Request.Query)
                {
                    pairs.Add(new KeyValuePair<string, string>(query.Key, LastValue(query.Value)));
                }
                if (context.Request.HasFormContentType)
                {
                    IFormCollection form = await context.Request.ReadFormAsync();
                    foreach (KeyValuePair<string, StringValues> field in form)
                    {
                        pairs.Add(new KeyValuePair<string, string>(field.Key, LastValue(field.Value)));
                    }
                }

                JsonObject parameters = MoodleParameters.Parse(pairs);
                // Only this one token is accepted, and it opens every function, unlike Moodle,
                // which looks the token up among those issued to users and allows only the
                // functions of that token's service.
                if (MoodleParameters.Text(parameters, "wstoken") != token)
                {
                    throw new MoodleException("moodle_exception", "invalidtoken", "Invalid token - token not found");
                }
                string function = MoodleParameters.Text(parameters, "wsfunction");
                JsonNode reply = MoodleFunctions.Call(function, parameters, state);
                body = reply == null ? "null" : reply.ToJsonString(JsonOptions);
            }
            catch (MoodleException exception)
            {
                body = exception.ToJson().ToJsonString(JsonOptions);
            }
            catch (Exception exception)
            {
                MoodleException error = new MoodleException("coding_exception", "codingerror", exception.Message);
                body = error.ToJson().ToJsonString(JsonOptions);
            }

            context.Response.StatusCode = StatusCodes.Status200OK;
            // Every reply is JSON whatever moodlewsrestformat asks for, unlike Moodle's REST
            // server, which answers in XML unless moodlewsrestformat=json is sent.
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsync(body);
        }

        private static string LastValue(StringValues values)
        {
            return values.Count == 0 ? string.Empty : values[values.Count - 1] ?? string.Empty;
        }
    }
}
