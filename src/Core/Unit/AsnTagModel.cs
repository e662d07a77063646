/*
 * Tag whose value is pulled from a T object by GetValue.
 */
using Sakura.Core.Common.Models;

namespace Sakura.Core.Unit
{
    public class AsnTagModel<T> : TagModel
    {
        public Func<T, object> GetValue { get; set; }
    }
}
