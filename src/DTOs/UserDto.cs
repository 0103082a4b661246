namespace Application.DTOs
{
    public class UserDto
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Image { get; set; }
        public string Token { get; set; }
        public string UserName { get; set; }
    }
}
