/*
 * Lists id kinds, with fixed integer codes from one to seven.
 */
namespace ZentaRia.Data.DataIntegration.DataTypes
{
    public enum IdType
    {
        Nit = 1,
        CC = 2,
        CE = 3,
        Pass = 4,
        TI = 5,
        SocialSec = 6,
        DriverLic = 7
    }
}
