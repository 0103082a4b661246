/*
 * Declares a query carrying filter values and a list of selected ids, answered with a Result
 * wrapping a byte array, plus a partial handler that holds the DataContext.
 */
using System;
using System.Collections.Generic;
using Application.Core;
using MediatR;
using Persistence;

namespace Application.Inscriptions
{
    public partial class ExportEnrollments
    {
        public class Query : IRequest<Result<byte[]>>
        {
            public string DPI { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// CourseId, StartDate and EndDate are nullable, so a request can leave them unset.
            /// </summary>
            public int? CourseId { get; set; }
            public string CourseCode { get; set; } 
            public string CourseName { get; set; } 
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            public string InstitutionalCode { get; set; }
            public List<int> SelectedIds { get; set; }
        }

        public partial class Handler : IRequestHandler<Query, Result<byte[]>>
        {
            private readonly DataContext _context;

            public Handler(DataContext context)
            {
                _context = context;
            }
        }
    }
}
