/*
 * Eight data areas; each value is its area id on the wire.
 */
namespace WhiskerHmiService.Historian;

public enum ArenaArea
{
    DI = 0, DQ = 1, AI = 2, AQ = 3, MB = 4, MW = 5, MR = 6, MD = 7
}
