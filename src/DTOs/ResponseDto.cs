namespace Application.DTOs
{
    public class ResponseDto
    {
        public string Information { get; set; }
    }
}
