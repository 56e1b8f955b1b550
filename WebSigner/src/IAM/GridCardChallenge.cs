/*
 * Plain data holders for a grid-card challenge: credentials, two endpoint URLs, token and key
 * strings, a length, requested coordinates with their entries, and a coordinate/value pair type.
 */
using System.Collections.Generic;

namespace WebSigner.IAM
{
    public class GridCardChallenge
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public string KeyPointUrl { get; set; }

        public string IamUrl { get; set; }

        public string Token { get; set; }

        public string Key { get; set; }

        /// <summary>
        /// Length is kept as text, not as a number.
        /// </summary>
        public string Length { get; set; }

        public List<string> Coordinates { get; set; }

        public List<string> Entries { get; set; }
    }

    public class GridValue
    {
        public string Coordinate { get; set; }

        public string Value { get; set; }
    }
}
