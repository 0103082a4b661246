using System.Collections.Generic;

namespace Application.DTOs
{
    public class PaginationDto<T>
    {
        public int TotalPages { get; set; }
        public int TotalRecords { get; set; }
        public List<T> Records { get; set; }
        public List<T> List { get; set; }
        public object Pages { get; set; }
    }
}
