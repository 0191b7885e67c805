/*
 * Wraps an already known value in an async result that completes synchronously in its constructor,
 * so a Begin method can return at once and the matching End method can read the value.
 */
using System;
using System.IdentityModel;

namespace NorsaNo.IdentityModel.WSTrust
{
    internal class CompletedTypedAsyncResult<T> : TypedAsyncResult<T>
    {
        public CompletedTypedAsyncResult(T result, AsyncCallback callback, object state)
            : base(callback, state)
        {
            Complete(result, true);
        }

        public static T End(IAsyncResult result)
        {
            var completedResult = result as CompletedTypedAsyncResult<T>;
            // A null argument and a result of any other type both fail here.
            if (completedResult == null)
            {
                throw new ArgumentException("Null completed result", "result");
            }

            return TypedAsyncResult<T>.End(completedResult);
        }
    }
}
