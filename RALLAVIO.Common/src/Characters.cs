using System;
using System.Collections.Generic;

namespace RALLAVIO.Common
{
    /// <summary>
    /// Summary description for Characters.
    /// </summary>
    public class Characters
    {
        public const char Tab = '\t';
        public const char LineFeed = '\n';
        public const char VerticalTab = '\v';
        public const char FormFeed = '\f';
        public const char CarriageReturn = '\r';
        public const char Space = ' ';

        /// <summary>
        /// Holds all whitespace non-printable characters based on ASCII code
        /// </summary>
        public static readonly char[] WhiteSpace;

        /// <summary>
        /// Holds all punctuation characters based on ASCII code
        /// </summary>
        public static readonly char[] Punctuation;

        /// <summary>
        /// Holds all non-alphanumeric ASCII characters
        /// </summary>
        public static readonly char[] NonAlphaNumericAscii;

        #region Class constructors

        /// <summary>
        /// Static constructor
        /// </summary>
        static Characters()
        {
            List<char> punctuation = new List<char>();
            List<char> whiteSpace = new List<char>();
            List<char> nonAlphaNumericAscii = new List<char>();

            // utf-8 compatible chars in the standard ascii range
            for (char i = '\x0000'; i < '\x0080'; i++)
            {
                if (Char.IsPunctuation(i)) { punctuation.Add(i); }
                if (Char.IsWhiteSpace(i)) { whiteSpace.Add(i); }
                if (!Char.IsLetter(i) && !Char.IsNumber(i)) { nonAlphaNumericAscii.Add(i); }
            }
            Punctuation = punctuation.ToArray();
            WhiteSpace = whiteSpace.ToArray();
            NonAlphaNumericAscii = nonAlphaNumericAscii.ToArray();
        }

        #endregion
    }
}
