using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Paginación;
using Microsoft.EntityFrameworkCore;

namespace Application.Paginación
{
    /// <summary>
    /// One page of a query's rows, with the figures of the whole result.
    /// </summary>
    public class PagedList<T> : List<T>
    {
        public PagedList(IEnumerable<T> items, int count, int pageNumber, int pageSize)
        {
            CurrentPage = pageNumber;
            PageSize = pageSize;
            TotalCount = count;
            TotalPages = pageSize > 0 ? (int)Math.Ceiling(count / (double)pageSize) : 0;
            AddRange(items);
        }

        public int CurrentPage { get; set; }
        public int TotalPages { get; set; }
        public int PageSize { get; set; }
        public int TotalCount { get; set; }
        public int TotalItems => TotalCount;
    }
}

namespace Application
{
    public static class PagedListExtensions
    {
        /// <summary>
        /// A page below 1 is page 1; a size below 1 puts every row on one page.
        /// </summary>
        public static async Task<PagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageNumber, int pageSize, CancellationToken cancellationToken = default)
        {
            var count = await source.CountAsync(cancellationToken);
            if (pageSize < 1)
            {
                return new PagedList<T>(await source.ToListAsync(cancellationToken), count, 1, count);
            }

            pageNumber = Math.Max(pageNumber, 1);
            var items = await source.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToListAsync(cancellationToken);
            return new PagedList<T>(items, count, pageNumber, pageSize);
        }
    }
}
