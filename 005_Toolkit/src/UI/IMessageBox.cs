/*
 * Describes a message box carrying settable Data that raises OnResultGet with a TResult.
 */
using System;

namespace Toolkit.UI
{
    public interface IMessageBox<TResult>
    {
        event Action<TResult> OnResultGet;

        object Data { set; get; }
    }
}
