/*
 * What a mapping points at; zero, the default, means GL_Account.
 */
namespace Talnomex.Backend.Models
{
    public enum EntityMappingType
    {
        GL_Account = 0,
        Customer = 1,
        Supplier = 2
    }
}
