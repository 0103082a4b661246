using System;

namespace Domain
{
    /// <summary>
    /// One row of the VStudentsGrades view: a student enrolled in an edition, with the edition's
    /// course data and the student's total grade.
    /// </summary>
    public class VStudentsGrades
    {
        public int CourseId { get; set; }
        public string CourseName { get; set; }
        public int EditionNumber { get; set; }
        public string AreaName { get; set; }
        public string CourseImage { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string FullName { get; set; }
        public string Dpi { get; set; }
        public decimal Grade { get; set; }
        public int AllGrades { get; set; }
    }
}
