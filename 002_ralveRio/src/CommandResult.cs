/*
 * The outcome of a command sent to a local add-on route: whether the route accepted it and, when
 * it did not, the route's own error text ("" when it gave none).
 */
namespace ralveRio
{
    internal sealed class CommandResult
    {
        public bool Success { get; set; }
        public string Error { get; set; } = "";
    }
}
