// Plain records of the stand-in for the Moodle REST web service (state kept in memory), for the
// functions the client in src/ExternalServices/Moodle.cs calls.

using System.Collections.Generic;

namespace MoodleStub
{
    /// <summary>
    /// A Moodle user. The username is stored in lower case; custom fields are keyed by shortname.
    /// </summary>
    public class MoodleUser
    {
        public int Id { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Email { get; set; }

        public string IdNumber { get; set; }

        public string Institution { get; set; }

        public bool Suspended { get; set; }

        public Dictionary<string, string> CustomFields { get; set; } = new Dictionary<string, string>();

        public MoodleUser Copy()
        {
            MoodleUser copy = (MoodleUser)MemberwiseClone();
            copy.CustomFields = new Dictionary<string, string>(CustomFields);
            return copy;
        }
    }

    /// <summary>
    /// A manual enrolment of a user in a course; Id is the user enrolment id (ueid).
    /// </summary>
    public class MoodleEnrolment
    {
        public int Id { get; set; }

        public int UserId { get; set; }

        public int CourseId { get; set; }

        public int RoleId { get; set; }

        public bool Suspended { get; set; }

        public MoodleEnrolment Copy()
        {
            return (MoodleEnrolment)MemberwiseClone();
        }
    }

    /// <summary>
    /// A course created through core_course_create_courses.
    /// </summary>
    public class MoodleCourse
    {
        public int Id { get; set; }

        public string FullName { get; set; }

        public string ShortName { get; set; }

        public int CategoryId { get; set; }

        public string Summary { get; set; }

        public MoodleCourse Copy()
        {
            return (MoodleCourse)MemberwiseClone();
        }
    }
}
