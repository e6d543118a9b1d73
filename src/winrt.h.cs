/*
 * Public enums for screen orientation and ad display method; AdFactory gets and sets the latter.
 */
namespace DraleRel
{
    public enum DisplayOrientations : int
    {
        Portrait = 0,
        Landscape = 1,
        AutoRotate = 2,
    }

    public enum DisplayAdMethod : int
    {
        Legacy = 1,
        ShowInPopup = 2,
    }
}
