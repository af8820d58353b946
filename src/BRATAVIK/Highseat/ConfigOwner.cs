/*
 * Declares the three ConfigOwner values: Local, ServerSync and JotunnAdmin.
 */
namespace BRATAVIK.Highseat
{
    internal enum ConfigOwner { Local, ServerSync, JotunnAdmin }
}
