namespace SelteRo.Common
{
    /// <summary>
    /// One token found in a text: [Name] or [Source:Property].
    /// </summary>
    public class TokenDefinition
    {
        /// <summary>
        /// The whole text between the brackets, such as "Loop:CurrentLoopNumber".
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The part before the first colon, such as "User" in [User:Email].
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// The part after the first colon; null when the token has none.
        /// </summary>
        public string Property { get; set; }

        /// <summary>
        /// The token as written, brackets included.
        /// </summary>
        public string Text { get; set; }
    }
}
