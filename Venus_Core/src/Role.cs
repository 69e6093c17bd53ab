/*
 * Four user roles from 0 to 3; Manager is 0, the default.
 */
namespace Venus_Core
{
    public enum Role
    {
        Manager = 0,
        Engineer = 1,
        Technician = 2,
        Operator = 3
    }
}
