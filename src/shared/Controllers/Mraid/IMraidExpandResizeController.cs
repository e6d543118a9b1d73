/*
 * Holds the current player and expands it, with optional width and height, or resizes it; each
 * call returns a bool.
 */
namespace DraleRel.shared.Controllers.Mraid
{
    using adplay;

    internal interface IMraidExpandResizeController
    {
        IAdViewPlay CurrentPlayer { get; set; }
        bool IsExpanding { get; }

        bool Expand(int? width, int? height);
        bool Resize();
    }
}
