/*
 * Pay cycles; an unset value reads as Weekly, which is zero.
 */
namespace Talnomex.Backend.Models
{
    public enum PayFrequency
    {
        Weekly = 0,
        Fortnightly = 1,
        Monthly = 2
    }
}
