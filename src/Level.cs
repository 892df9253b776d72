/*
 * Four levels; reordering them would break the numeric one-to-one casts with SqlPsLevel.
 */
namespace Ralvaro
{
    public enum Level { Info, Ok, Warn, Error }
}
