namespace Ralvaro.SqlPs
{
    /// <summary>
    /// Holds the same four members in the same order as Ralvaro.Level, so casts by numeric value
    /// map Info, Ok, Warn and Error one to one.
    /// </summary>
    public enum SqlPsLevel { Info, Ok, Warn, Error }
}
