/*
 * One tank's requested level in kilograms inside a TanksData fuel order.
 */
namespace ralveRio
{
    internal sealed class Tank
    {
        /// <summary>Requested level in kilograms.</summary>
        public double Level { get; set; }
    }
}
