// In-memory state of the stand-in for the Moodle REST web service, for the functions the client
// in src/ExternalServices/Moodle.cs calls.

using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace MoodleStub
{
    /// <summary>
    /// Users, enrolments, courses and grade items. Registered as a singleton; every access takes
    /// the one lock, and the getters hand out copies.
    /// </summary>
    public class MoodleState
    {
        internal readonly object Sync = new object();
        internal readonly List<MoodleUser> Users = new List<MoodleUser>();
        internal readonly List<MoodleEnrolment> Enrolments = new List<MoodleEnrolment>();
        internal readonly List<MoodleCourse> Courses = new List<MoodleCourse>();

        // username (lower case) -> course id -> grade items
        internal readonly Dictionary<string, Dictionary<int, JsonArray>> GradeItems =
            new Dictionary<string, Dictionary<int, JsonArray>>();

        internal int NextUserId = 2;
        internal int NextCourseId = 100000;
        internal int NextEnrolmentId = 1;

        /// <summary>
        /// Sets the grade items of a user (by username, the person's DPI) in a course; each item is
        /// kept as given (id, itemname, itemtype, itemmodule, graderaw, gradeformatted, ...).
        /// </summary>
        public void SetGradeItems(string username, int courseId, JsonArray items)
        {
            JsonArray copy = items == null ? new JsonArray() : (JsonArray)items.DeepClone();
            lock (Sync)
            {
                string key = (username ?? string.Empty).ToLowerInvariant();
                if (!GradeItems.TryGetValue(key, out Dictionary<int, JsonArray> byCourse))
                {
                    byCourse = new Dictionary<int, JsonArray>();
                    GradeItems[key] = byCourse;
                }
                byCourse[courseId] = copy;
            }
        }

        /// <summary>
        /// A copy of the grade items of a user in a course; empty when there are none.
        /// </summary>
        public JsonArray GetGradeItems(string username, int courseId)
        {
            lock (Sync)
            {
                return (JsonArray)FindGradeItems(username, courseId).DeepClone();
            }
        }

        /// <summary>
        /// Loads a file { "username": { "courseId": [ {item}, ... ] } } into the grade items.
        /// </summary>
        public void LoadGradeItems(string path)
        {
            JsonObject root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            if (root == null)
            {
                throw new InvalidDataException(path + ": a JSON object keyed by username was expected");
            }
            foreach (KeyValuePair<string, JsonNode> user in root)
            {
                if (!(user.Value is JsonObject courses))
                {
                    throw new InvalidDataException(path + ": " + user.Key + " must map course ids to item lists");
                }
                foreach (KeyValuePair<string, JsonNode> course in courses)
                {
                    if (!int.TryParse(course.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int courseId)
                        || !(course.Value is JsonArray items))
                    {
                        throw new InvalidDataException(path + ": " + user.Key + "/" + course.Key
                            + " must be a numeric course id mapped to an item list");
                    }
                    SetGradeItems(user.Key, courseId, items);
                }
            }
        }

        public List<MoodleUser> GetUsers()
        {
            lock (Sync)
            {
                return Users.Select(u => u.Copy()).ToList();
            }
        }

        /// <summary>
        /// A copy of the user with this username (compared in lower case), or null.
        /// </summary>
        public MoodleUser GetUser(string username)
        {
            lock (Sync)
            {
                MoodleUser user = FindUser(username);
                return user == null ? null : user.Copy();
            }
        }

        public List<MoodleEnrolment> GetEnrolments()
        {
            lock (Sync)
            {
                return Enrolments.Select(e => e.Copy()).ToList();
            }
        }

        public List<MoodleCourse> GetCourses()
        {
            lock (Sync)
            {
                return Courses.Select(c => c.Copy()).ToList();
            }
        }

        // The helpers below expect the caller to hold Sync.

        internal MoodleUser FindUser(int id)
        {
            return Users.FirstOrDefault(u => u.Id == id);
        }

        internal MoodleUser FindUser(string username)
        {
            string key = (username ?? string.Empty).ToLowerInvariant();
            return Users.FirstOrDefault(u => u.Username == key);
        }

        internal MoodleEnrolment FindEnrolment(int userId, int courseId)
        {
            return Enrolments.FirstOrDefault(e => e.UserId == userId && e.CourseId == courseId);
        }

        internal JsonArray FindGradeItems(string username, int courseId)
        {
            string key = (username ?? string.Empty).ToLowerInvariant();
            if (GradeItems.TryGetValue(key, out Dictionary<int, JsonArray> byCourse)
                && byCourse.TryGetValue(courseId, out JsonArray items))
            {
                return items;
            }
            return new JsonArray();
        }
    }
}
