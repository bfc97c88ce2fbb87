namespace ZentaRia
{
    /// <summary>
    /// Lista possíveis des gêneros
    /// </summary>
    /// <example>
    /// 	<c>
    /// int genero = (int)Gender.Male;
    /// </c>
    /// </example>
    public enum Gender
    {
        /// <summary>
        /// Values start at 1, so the zero default matches no gender.
        /// </summary>
        Male = 1,
        Female = 2
    }
}
