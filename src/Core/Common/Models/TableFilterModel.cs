/*
 * Holds one table filter: a field name, a comparison operator and a value. CopyWith returns a new
 * filter on the same field with another operator and value, leaving this one unchanged.
 */
using Sakura.Utils.Extensions;

namespace Sakura.Core.Common.Models;

public class TableFilterModel
{
    public string Field { get; set; }
    public TableFilterOperator Operator { get; set; }
    public object Value { get; set; }
    
    public TableFilterModel CopyWith(TableFilterOperator tableFilterOperator, object value)
    {
        return new TableFilterModel
        {
            Field = Field,
            Operator = tableFilterOperator,
            Value = value,
        };
    }
}
