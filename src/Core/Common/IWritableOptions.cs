/*
 * Extends IOptions of T with an Update method that takes an action applying changes to the
 * options.
 */
using System;
using Microsoft.Extensions.Options;

namespace Sakura.Core.Common;

public interface IWritableOptions<out T> : IOptions<T> where T : class, new()
{
    void Update(Action<T> applyChanges);
}
