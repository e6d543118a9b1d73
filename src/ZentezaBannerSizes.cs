/*
 * Banner sizes start with Unknown, which takes the default value 0.
 */
namespace DraleRel
{
    public enum ZentezaBannerSizes
    {
        Unknown,
        Banner_320x50,
        BannerShort_300x50,
        MREC_Banner_Medium,
        BannerLeaderboard_728x90
    }
}
