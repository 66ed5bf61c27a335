/*
 * Pairs an operation result with output data, standing in for out parameters, which async methods
 * cannot declare. It can be deconstructed into two variables and created implicitly from a
 * two-item tuple.
 */
namespace Oblatia.CENC.Application.Core
{
    public readonly struct AsyncOutResult<TOperationResult, TOutData>
    {
        public TOperationResult Result { get; }
        public TOutData Data { get; }

        public AsyncOutResult(TOperationResult result, TOutData data) =>
                (Result, Data) = (result, data);

        public void Deconstruct(out TOperationResult result, out TOutData data) => (result, data) = (Result, Data);

        /// <summary>
        /// Lets a method return (true, data) directly, and callers write var (ok, data) = await
        /// ....
        /// </summary>
        public static implicit operator AsyncOutResult<TOperationResult, TOutData>((TOperationResult, TOutData) tuple) =>
            new AsyncOutResult<TOperationResult, TOutData>(tuple.Item1, tuple.Item2);
    }
}
