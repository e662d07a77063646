/*
 * Holds the page, size, sort, filter and special-value parameters of a table request; only Special
 * sets a query key name, "special[]", so it can collect repeated values.
 */
using Microsoft.AspNetCore.Mvc;

namespace Sakura.Request;

public class TableRequestParams
{
    public int Page { get; set; }
    
    public int Size { get; set; }
    
    public string OrderBy { get; set; }
    
    public string Direction { get; set; }
    
    public string Filters { get; set; }
    
    // Входящий список строковый значений хранится в этом свойстве
    [FromQuery(Name = "special[]")]
    public List<string> Special { get; set; }
    
}
