/*
 * Adds a helper that drains an async sequence into a list.
 */
namespace MeltaVel.Core
{
    public static class Extensions
    {
            /// <summary>
            /// Passes cancellation through WithCancellation; an empty source yields an empty list.
            /// </summary>
            public static async Task<List<T>> ToListAsync<T>(
                    this IAsyncEnumerable<T> source,
                    CancellationToken cancellationToken = default)
            {
                var list = new List<T>();
                await foreach (var item in source.WithCancellation(cancellationToken))
                {
                    list.Add(item);
                }
                return list;
            }
    }
}
