// The web service functions of the stand-in for the Moodle REST web service (state kept in
// memory): only those the client in src/ExternalServices/Moodle.cs calls.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MoodleStub
{
    /// <summary>
    /// Runs one wsfunction against the state. A reply of null is sent as the JSON literal null;
    /// errors are thrown as MoodleException.
    /// </summary>
    public static class MoodleFunctions
    {
        public static JsonNode Call(string function, JsonObject parameters, MoodleState state)
        {
            switch (function)
            {
                case "core_user_create_users":
                    return CreateUsers(parameters, state);
                case "core_user_get_users_by_field":
                    return GetUsersByField(parameters, state);
                case "core_user_update_users":
                    return UpdateUsers(parameters, state);
                case "enrol_manual_enrol_users":
                    return EnrolUsers(parameters, state);
                case "enrol_manual_unenrol_users":
                    return UnenrolUsers(parameters, state);
                case "core_course_create_courses":
                    return CreateCourses(parameters, state);
                case "gradereport_overview_get_course_grades":
                    return GetCourseGrades(parameters, state);
                case "gradereport_user_get_grade_items":
                    return GetGradeItems(parameters, state);
                default:
                    throw new MoodleException("dml_missing_record_exception", "invalidrecord",
                        "The web service function '" + function + "' does not exist");
            }
        }

        private static JsonNode CreateUsers(JsonObject parameters, MoodleState state)
        {
            List<JsonObject> entries = RequiredList(parameters, "users");
            lock (state.Sync)
            {
                List<MoodleUser> created = new List<MoodleUser>();
                for (int i = 0; i < entries.Count; i++)
                {
                    JsonObject entry = entries[i];
                    string context = "users[" + i + "]: ";
                    MoodleUser user = new MoodleUser
                    {
                        Username = MoodleParameters.RequiredText(entry, "username", context).ToLowerInvariant(),
                        Password = MoodleParameters.RequiredText(entry, "password", context),
                        FirstName = MoodleParameters.RequiredText(entry, "firstname", context),
                        LastName = MoodleParameters.RequiredText(entry, "lastname", context),
                        Email = MoodleParameters.RequiredText(entry, "email", context),
                        IdNumber = MoodleParameters.Text(entry, "idnumber") ?? string.Empty,
                        Institution = MoodleParameters.Text(entry, "institution") ?? string.Empty,
                        CustomFields = ReadCustomFields(entry, context)
                    };
                    if (state.FindUser(user.Username) != null || created.Any(u => u.Username == user.Username))
                    {
                        throw UsernameExists(user.Username);
                    }
                    created.Add(user);
                }

                JsonArray reply = new JsonArray();
                foreach (MoodleUser user in created)
                {
                    user.Id = state.NextUserId++;
                    state.Users.Add(user);
                    reply.Add(new JsonObject { ["id"] = user.Id, ["username"] = user.Username });
                }
                return reply;
            }
        }

        private static JsonNode GetUsersByField(JsonObject parameters, MoodleState state)
        {
            string field = MoodleParameters.RequiredText(parameters, "field", string.Empty);
            if (field != "id" && field != "username" && field != "email" && field != "idnumber")
            {
                throw MoodleException.InvalidParameter("field: '" + field + "' is not a searchable field");
            }
            List<string> values = MoodleParameters.Texts(parameters, "values");
            if (values.Count == 0)
            {
                throw MoodleException.InvalidParameter("Missing required key: values");
            }

            lock (state.Sync)
            {
                JsonArray reply = new JsonArray();
                foreach (MoodleUser user in state.Users.Where(u => values.Any(v => Matches(u, field, v))).OrderBy(u => u.Id))
                {
                    reply.Add(UserToJson(user));
                }
                return reply;
            }
        }

        private static JsonNode UpdateUsers(JsonObject parameters, MoodleState state)
        {
            List<JsonObject> entries = RequiredList(parameters, "users");
            lock (state.Sync)
            {
                // Everything is checked before anything changes.
                List<KeyValuePair<MoodleUser, JsonObject>> updates = new List<KeyValuePair<MoodleUser, JsonObject>>();
                for (int i = 0; i < entries.Count; i++)
                {
                    JsonObject entry = entries[i];
                    string context = "users[" + i + "]: ";
                    int id = MoodleParameters.RequiredInt(entry, "id", context);
                    MoodleUser user = RequireUser(state, id);
                    string username = MoodleParameters.Text(entry, "username");
                    if (username != null)
                    {
                        username = MoodleParameters.RequiredText(entry, "username", context).ToLowerInvariant();
                        MoodleUser other = state.FindUser(username);
                        if (other != null && other.Id != user.Id)
                        {
                            throw UsernameExists(username);
                        }
                    }
                    ReadCustomFields(entry, context);
                    updates.Add(new KeyValuePair<MoodleUser, JsonObject>(user, entry));
                }

                foreach (KeyValuePair<MoodleUser, JsonObject> update in updates)
                {
                    MoodleUser user = update.Key;
                    JsonObject entry = update.Value;
                    user.Username = MoodleParameters.Text(entry, "username")?.ToLowerInvariant() ?? user.Username;
                    user.Password = MoodleParameters.Text(entry, "password") ?? user.Password;
                    user.FirstName = MoodleParameters.Text(entry, "firstname") ?? user.FirstName;
                    user.LastName = MoodleParameters.Text(entry, "lastname") ?? user.LastName;
                    user.Email = MoodleParameters.Text(entry, "email") ?? user.Email;
                    user.IdNumber = MoodleParameters.Text(entry, "idnumber") ?? user.IdNumber;
                    user.Institution = MoodleParameters.Text(entry, "institution") ?? user.Institution;
                    foreach (KeyValuePair<string, string> field in ReadCustomFields(entry, string.Empty))
                    {
                        user.CustomFields[field.Key] = field.Value;
                    }
                }
                return new JsonObject { ["warnings"] = new JsonArray() };
            }
        }

        private static JsonNode EnrolUsers(JsonObject parameters, MoodleState state)
        {
            List<JsonObject> entries = RequiredList(parameters, "enrolments");
            lock (state.Sync)
            {
                List<MoodleEnrolment> requested = new List<MoodleEnrolment>();
                for (int i = 0; i < entries.Count; i++)
                {
                    JsonObject entry = entries[i];
                    string context = "enrolments[" + i + "]: ";
                    // The role id is only checked to be positive, and the course id comes from
                    // RequireCourseId without any lookup. Moodle also requires a manual enrolment
                    // instance in the course and a role the caller may assign, and it fails the
                    // call when either is missing. Here an enrolment is stored for any positive
                    // course and role.
                    int roleId = MoodleParameters.RequiredInt(entry, "roleid", context);
                    if (roleId <= 0)
                    {
                        throw MoodleException.InvalidParameter(context + "Invalid role id: " + roleId);
                    }
                    int userId = MoodleParameters.RequiredInt(entry, "userid", context);
                    RequireUser(state, userId);
                    int courseId = RequireCourseId(entry, context);
                    int suspend = MoodleParameters.OptionalInt(entry, "suspend", context, 0);
                    if (suspend != 0 && suspend != 1)
                    {
                        throw MoodleException.InvalidParameter(context + "suspend must be 0 or 1");
                    }
                    requested.Add(new MoodleEnrolment
                    {
                        UserId = userId,
                        CourseId = courseId,
                        RoleId = roleId,
                        Suspended = suspend == 1
                    });
                }

                foreach (MoodleEnrolment wanted in requested)
                {
                    MoodleEnrolment existing = state.FindEnrolment(wanted.UserId, wanted.CourseId);
                    if (existing == null)
                    {
                        wanted.Id = state.NextEnrolmentId++;
                        state.Enrolments.Add(wanted);
                    }
                    else
                    {
                        existing.RoleId = wanted.RoleId;
                        existing.Suspended = wanted.Suspended;
                    }
                }
                return null;
            }
        }

        private static JsonNode UnenrolUsers(JsonObject parameters, MoodleState state)
        {
            List<JsonObject> entries = RequiredList(parameters, "enrolments");
            lock (state.Sync)
            {
                List<KeyValuePair<int, int>> targets = new List<KeyValuePair<int, int>>();
                for (int i = 0; i < entries.Count; i++)
                {
                    JsonObject entry = entries[i];
                    string context = "enrolments[" + i + "]: ";
                    int userId = MoodleParameters.RequiredInt(entry, "userid", context);
                    RequireUser(state, userId);
                    int courseId = RequireCourseId(entry, context);
                    MoodleParameters.OptionalInt(entry, "roleid", context, 0);
                    targets.Add(new KeyValuePair<int, int>(userId, courseId));
                }

                foreach (KeyValuePair<int, int> target in targets)
                {
                    state.Enrolments.RemoveAll(e => e.UserId == target.Key && e.CourseId == target.Value);
                }
                return null;
            }
        }

        private static JsonNode CreateCourses(JsonObject parameters, MoodleState state)
        {
            List<JsonObject> entries = RequiredList(parameters, "courses");
            lock (state.Sync)
            {
                List<MoodleCourse> created = new List<MoodleCourse>();
                for (int i = 0; i < entries.Count; i++)
                {
                    JsonObject entry = entries[i];
                    string context = "courses[" + i + "]: ";
                    MoodleCourse course = new MoodleCourse
                    {
                        FullName = MoodleParameters.RequiredText(entry, "fullname", context),
                        ShortName = MoodleParameters.RequiredText(entry, "shortname", context),
                        CategoryId = MoodleParameters.RequiredInt(entry, "categoryid", context),
                        Summary = MoodleParameters.Text(entry, "summary") ?? string.Empty
                    };
                    // Any positive category id is accepted here, and nothing checks that a
                    // category with that id exists. Moodle rejects a course whose category does
                    // not exist.
                    if (course.CategoryId <= 0)
                    {
                        throw MoodleException.InvalidParameter(context + "Invalid category id: " + course.CategoryId);
                    }
                    MoodleCourse clash = state.Courses.Concat(created).FirstOrDefault(c => c.ShortName == course.ShortName);
                    if (clash != null)
                    {
                        throw new MoodleException("moodle_exception", "shortnametaken",
                            "Short name is already used for another course (" + clash.FullName + ")");
                    }
                    created.Add(course);
                }

                JsonArray reply = new JsonArray();
                foreach (MoodleCourse course in created)
                {
                    course.Id = state.NextCourseId++;
                    state.Courses.Add(course);
                    reply.Add(new JsonObject { ["id"] = course.Id, ["shortname"] = course.ShortName });
                }
                return reply;
            }
        }

        private static JsonNode GetCourseGrades(JsonObject parameters, MoodleState state)
        {
            int userId = MoodleParameters.RequiredInt(parameters, "userid", string.Empty);
            lock (state.Sync)
            {
                MoodleUser user = RequireUser(state, userId);
                SortedSet<int> courseIds = new SortedSet<int>(
                    state.Enrolments.Where(e => e.UserId == userId).Select(e => e.CourseId));
                if (state.GradeItems.TryGetValue(user.Username, out Dictionary<int, JsonArray> byCourse))
                {
                    courseIds.UnionWith(byCourse.Where(c => c.Value.Count > 0).Select(c => c.Key));
                }

                JsonArray grades = new JsonArray();
                foreach (int courseId in courseIds)
                {
                    JsonObject courseItem = state.FindGradeItems(user.Username, courseId)
                        .OfType<JsonObject>()
                        .FirstOrDefault(item => ValueText(item["itemtype"]) == "course");
                    grades.Add(new JsonObject
                    {
                        ["courseid"] = courseId,
                        ["grade"] = FormattedGrade(courseItem),
                        ["rawgrade"] = RawGrade(courseItem),
                        ["rank"] = null
                    });
                }
                return new JsonObject { ["grades"] = grades, ["warnings"] = new JsonArray() };
            }
        }

        private static JsonNode GetGradeItems(JsonObject parameters, MoodleState state)
        {
            int userId = MoodleParameters.RequiredInt(parameters, "userid", string.Empty);
            int courseId = MoodleParameters.RequiredInt(parameters, "courseid", string.Empty);
            lock (state.Sync)
            {
                MoodleUser user = RequireUser(state, userId);
                JsonObject userGrades = new JsonObject
                {
                    ["courseid"] = courseId,
                    ["userid"] = user.Id,
                    ["userfullname"] = FullName(user),
                    ["useridnumber"] = user.IdNumber,
                    ["maxdepth"] = 2,
                    ["gradeitems"] = state.FindGradeItems(user.Username, courseId).DeepClone()
                };
                return new JsonObject
                {
                    ["usergrades"] = new JsonArray(userGrades),
                    ["warnings"] = new JsonArray()
                };
            }
        }

        private static List<JsonObject> RequiredList(JsonObject parameters, string key)
        {
            List<JsonObject> entries = MoodleParameters.Objects(parameters, key);
            if (entries.Count == 0)
            {
                throw MoodleException.InvalidParameter("Missing required key: " + key);
            }
            return entries;
        }

        private static Dictionary<string, string> ReadCustomFields(JsonObject entry, string context)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (JsonObject field in MoodleParameters.Objects(entry, "customfields"))
            {
                string type = MoodleParameters.RequiredText(field, "type", context + "customfields: ");
                string value = MoodleParameters.Text(field, "value");
                if (value == null)
                {
                    throw MoodleException.InvalidParameter(context + "customfields: Missing required key: value");
                }
                fields[type] = value;
            }
            return fields;
        }

        private static MoodleUser RequireUser(MoodleState state, int userId)
        {
            MoodleUser user = state.FindUser(userId);
            if (user == null)
            {
                throw MoodleException.InvalidParameter("Invalid user id: " + userId);
            }
            return user;
        }

        private static int RequireCourseId(JsonObject entry, string context)
        {
            // Any positive id counts as an existing course: the back end uses its edition ids.
            int courseId = MoodleParameters.RequiredInt(entry, "courseid", context);
            if (courseId <= 0)
            {
                throw MoodleException.InvalidParameter(context + "Invalid course id: " + courseId);
            }
            return courseId;
        }

        private static MoodleException UsernameExists(string username)
        {
            return new MoodleException("moodle_exception", "usernameexists", "Username already exists: " + username);
        }

        private static bool Matches(MoodleUser user, string field, string value)
        {
            switch (field)
            {
                case "id":
                    return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) && user.Id == id;
                case "username":
                    return user.Username == (value ?? string.Empty).ToLowerInvariant();
                case "email":
                    return string.Equals(user.Email, value, StringComparison.OrdinalIgnoreCase);
                default:
                    return user.IdNumber == value;
            }
        }

        private static JsonObject UserToJson(MoodleUser user)
        {
            JsonArray customFields = new JsonArray();
            foreach (KeyValuePair<string, string> field in user.CustomFields)
            {
                // Each custom field is reported with type "text" whatever its value, and with its
                // key as both shortname and name. Moodle reports the profile field's own data type
                // and display name.
                customFields.Add(new JsonObject
                {
                    ["type"] = "text",
                    ["shortname"] = field.Key,
                    ["name"] = field.Key,
                    ["value"] = field.Value
                });
            }
            return new JsonObject
            {
                ["id"] = user.Id,
                ["username"] = user.Username,
                ["firstname"] = user.FirstName,
                ["lastname"] = user.LastName,
                ["fullname"] = FullName(user),
                ["email"] = user.Email,
                ["idnumber"] = user.IdNumber,
                ["institution"] = user.Institution,
                ["suspended"] = user.Suspended,
                ["customfields"] = customFields
            };
        }

        private static string FullName(MoodleUser user)
        {
            return user.FirstName + " " + user.LastName;
        }

        private static string FormattedGrade(JsonObject courseItem)
        {
            if (courseItem == null)
            {
                return "-";
            }
            string formatted = ValueText(courseItem["gradeformatted"]);
            if (!string.IsNullOrEmpty(formatted))
            {
                return formatted;
            }
            double? raw = Number(courseItem["graderaw"]);
            return raw.HasValue ? raw.Value.ToString("F2", CultureInfo.InvariantCulture) : "-";
        }

        private static string RawGrade(JsonObject courseItem)
        {
            if (courseItem == null)
            {
                return null;
            }
            double? raw = Number(courseItem["graderaw"]);
            return raw.HasValue ? raw.Value.ToString("F5", CultureInfo.InvariantCulture) : ValueText(courseItem["graderaw"]);
        }

        private static string ValueText(JsonNode node)
        {
            if (node == null)
            {
                return null;
            }
            if (node is JsonValue value && value.TryGetValue(out string text))
            {
                return text;
            }
            return node.ToJsonString();
        }

        private static double? Number(JsonNode node)
        {
            string text = null;
            if (node is JsonValue value && value.GetValueKind() == JsonValueKind.Number)
            {
                text = value.ToJsonString();
            }
            else if (node is JsonValue stringValue)
            {
                stringValue.TryGetValue(out text);
            }
            if (text != null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            {
                return number;
            }
            return null;
        }
    }
}
