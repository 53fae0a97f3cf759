/*
 * Declares one generic asynchronous batch operation over a sequence of items.
 */
namespace Oblalix.Web.Foundation;

public interface IWordHelper
{
    Task Batchgenerate<T>(IEnumerable<T> items);
}
