/*
 * Pairs a professor Guid with a BioteCode string, with no navigations.
 */
using System;

namespace Domain
{
    public class TblBioteRelProfessorCourse
    {
        public int Id { get; set; }
        public Guid ProfesorId { get; set; }
        public string BioteCode { get; set; }
    }
}
