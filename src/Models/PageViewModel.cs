/*
 * Holds one page of items of type T with its paging numbers and totals.
 */
namespace Sakura.Models;

public class PageViewModel<T>
{
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
    public int TotalPages { get; set; }
    public int TotalRows { get; set; }
    public IEnumerable<T>? Content { get; set; }
}
