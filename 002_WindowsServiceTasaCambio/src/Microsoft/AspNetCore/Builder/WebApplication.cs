/*
 * An empty internal class whose parameterless constructor does nothing.
 */
namespace Microsoft.AspNetCore.Builder
{
    class WebApplication
    {
        public WebApplication()
        {
        }
    }
}
