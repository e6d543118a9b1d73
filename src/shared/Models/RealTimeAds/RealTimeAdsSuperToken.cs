/*
 * Packs a JSON request into a version 3 token, gzipped and base64-encoded behind a 3: prefix, and
 * unpacks such a token back to text.
 */
using DraleRel.shared.CrossCuttingConcerns;

namespace DraleRel.shared.Models.RealTimeAds
{
    class RealTimeAdsSuperToken
    {
        /// <summary>
        /// Gets a super token for the BidRequest
        /// Prepends a 3 at the front for version 3...
        /// If the json has a '\r\n' in it, then the Android Server parser shows an extra \n leftover from the replace
        ///  <code>
        ///  {
        ///     "header":{"something":"\r\n","anotherthing":5}
        ///     "detailedinfo":"&lt;removed&gt;"
        ///  }\r\n
        ///  </code>
        /// </summary>
        public static string GetSuperToken(string json)
        {
            string gzippedAndSeralizedRequest = string.Empty;
            // Null or whitespace-only input is treated as empty, so whitespace alone is not kept.
            if (string.IsNullOrWhiteSpace(json))
            {
                json = string.Empty;
            }

            //FIRST NORMALIZE THE TEXT;  THEN GZIP
            json = json.Replace("\r\n", "\n");
            json = json.Replace("\r", "\n");

            gzippedAndSeralizedRequest = GzipUtils.GzipAndBase64EncodeString(json);
            return string.Format("3:{0}", gzippedAndSeralizedRequest);
        }

        internal static string DecodeSuperTokenIntoString(string encodedToken)
        {
            // A token without the 3: prefix raises ArgumentException, and a null token throws from
            // StartsWith.
            if (!encodedToken.StartsWith("3:"))
            {
                throw new System.ArgumentException("Encoded Token should start with 3:");
            }

            //chop off "3:"
            encodedToken = encodedToken.Substring(2);

            return GzipUtils.UnEncodeAndUnGzipString(encodedToken);
        }
    }
}
