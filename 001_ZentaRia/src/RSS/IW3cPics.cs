namespace ZentaRia.RSS
{
    /// <summary>
    /// The PICS rating of a channel (the rating element of RSS 2.0).
    /// </summary>
    public interface IW3cPics
    {
    }
}
