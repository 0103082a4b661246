namespace Application.DTOs
{
    public class ApproveDto
    {
        public int Id { get; set; }
        /// <summary>
        /// 1 approves the pre-enrolment, -1 rejects it.
        /// </summary>
        public int Estado { get; set; }
    }
}
