/*
 * Builds a version 2 bidding token from the bid tokens of cached ad bundles while keeping its
 * final length within a size limit. GetAllBidTokensByPlacement gathers usable tokens from every
 * placement, or from a single placement, by asking each AdManager for its bundles.
 * GetMediatorToken then joins the tokens with commas, appends the ordinal view count and passes
 * the result to FormatSuperToken, which base64-encodes it behind a 2: prefix. Before each token is
 * added, PredictBase64Length estimates the encoded size so that the token stops growing before it
 * passes the limit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DraleRel.shared;
using DraleRel.utils;
using Windows.Data.Json;

namespace DraleRel.shared.Models.SdkTokenApi
{
    class SuperTokenModel : ModelBase
    {
        /// <summary>
        /// This is the Super Token version.
        /// </summary>
        public const string m_version = "2";

        public SuperTokenModel(string nameSpace)
            : base(nameSpace)
        {
        }

        protected override void SetupLog()
        {
            m_log = InstanceManager.Environemnt[m_nameSpace].GetLogger<SuperTokenModel>();
        }

        /// <summary>
        /// Base64 turns every started group of 3 input units into 4 output characters; e.g. 10
        /// characters gives ceil(10/3) = 4 groups, or 16 characters.
        /// </summary>
        internal static int PredictBase64Length(int stringLength)
        {
            return (int)(4 * Math.Ceiling(stringLength / 3.0f));
        }

        internal string GetMediatorToken(string targetPlacement, long maxSuperTokenSize, int ordinalViewCount)
        {
            return GetMediatorToken(maxSuperTokenSize, ordinalViewCount, GetAllBidTokensByPlacement(targetPlacement));
        }

        /// <summary>
        /// A maxSuperTokenSize of zero or less means no limit. Tokens are taken in dictionary
        /// order, and the first token that would overflow ends the loop, so smaller tokens after it
        /// are not tried.
        /// </summary>
        internal string GetMediatorToken(long maxSuperTokenSize, int ordinalViewCount, Dictionary<string, List<string>> bidTokensDict)
        {
            StringBuilder bidTokens = new StringBuilder();
            //Determine base64 delta length
            string versionString = string.Format("{0}:", m_version);
            int tokenCount = 0;
            // Length of the ":ordinal" suffix that FormatSuperToken adds; e.g. 3 for an ordinal of
            // 12.
            int delimitedOrdinalLength = string.Format(":{0}", ordinalViewCount).Length;

            //Get a list of all bid tokens (by placement) in the ad cache
            foreach (string placement in bidTokensDict.Keys)
            {
                foreach (string singleBidToken in bidTokensDict[placement])
                {
                    // Determine other lengths
                    int prelimStringLen = bidTokens.Length + singleBidToken.Length + (tokenCount > 0 ? 1 : 0);
                    // Example: with ordinal 5, no tokens yet and a 10-character token, 10 + 2 = 12
                    // characters encode to 16, and 2 more for "2:" gives 18. A limit of 16
                    // therefore returns a token holding only ":5".
                    int prelimLengthCheck = versionString.Length + PredictBase64Length(prelimStringLen + delimitedOrdinalLength);
                    //verify concatenated token string doesn't exceed maximum token
                    if ((maxSuperTokenSize > 0) && (prelimLengthCheck > maxSuperTokenSize))
                    {
                        //Stop reading send what we have.
                        return FormatSuperToken(versionString, bidTokens, ordinalViewCount);
                    }

                    if (tokenCount > 0)
                    {
                        bidTokens.Append(",");
                    }
                    bidTokens.Append(singleBidToken);
                    tokenCount++;
                }
            }

            return FormatSuperToken(versionString, bidTokens, ordinalViewCount);
        }

        /// <summary>
        /// The output is the version prefix followed by base64 of "token1,token2:ordinal"; with no
        /// tokens and ordinal 1, only ":1" is encoded.
        /// </summary>
        internal static string FormatSuperToken(string version, StringBuilder bidTokens, int ordinalViewCount)
        {
            StringBuilder tokenString = new StringBuilder();
            tokenString.Append(version);
            StringBuilder plainTextBuilder = new StringBuilder(bidTokens.ToString());
            plainTextBuilder.AppendFormat(":{0}", ordinalViewCount);
            tokenString.Append(MiscUtils.ConvertStringToBase64String(plainTextBuilder.ToString()));
            return tokenString.ToString();
        }

        internal Dictionary<string, List<string>> GetAllBidTokensByPlacement(string targetPlacement = null)
        {
            Dictionary<string, List<string>> bidTokensByPlacement = new Dictionary<string, List<string>>();
            //Get a list of all bid tokens (by placement) in the ad cache
            try
            {
                //Get a list of all AdManagers
                ConcurrentDictionary<string, AdManager> adManagers = InstanceManager.Environemnt[m_nameSpace].AdManagers;
                // A null or blank placement means every AdManager is read.
                if (string.IsNullOrWhiteSpace(targetPlacement))
                {
                    foreach (string placement in adManagers.Keys)
                    {
                        GetBidTokensForOnePlacement(bidTokensByPlacement, adManagers, placement);
                    }
                }
                else
                {
                    GetBidTokensForOnePlacement(bidTokensByPlacement, adManagers, targetPlacement);
                }
            }
            catch (Exception ex)
            {
                // An exception is logged, and the dictionary is returned as far as it was filled,
                // so callers still get a possibly partial result.
                m_log.Error(ex.ToString());
            }
            return bidTokensByPlacement;
        }

        private static void GetBidTokensForOnePlacement(Dictionary<string, List<string>> bidTokensByPlacement, ConcurrentDictionary<string, AdManager> adManagers, string placement)
        {
            // The placement is added before its bundles are read, so it appears with an empty list
            // even when it has no usable tokens or its AdManager lookup throws.
            bidTokensByPlacement.Add(placement, new List<string>());
            List<AdBundle> bundles = adManagers[placement].GetAllBundles();
            if (bundles.Count > 0)
            {
                //loop through every item and get the bidtoken.  Except
                //those patterened by SEEN and BAD
                foreach (AdBundle bundle in bundles)
                {
                    // Bundles with a blank token, or in the SEEN or BAD state, are skipped.
                    if (!string.IsNullOrWhiteSpace(bundle.BidToken) &&
                         bundle.Status != AdBundleState.SEEN &&
                         bundle.Status != AdBundleState.BAD)
                    {
                        bidTokensByPlacement[placement].Add(bundle.BidToken);
                    }
                }
            }
        }
    }
}
