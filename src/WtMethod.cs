/*
 * Selects the gateway access method: AppAuth, Legacy, or Auto.
 */
namespace IaxTest;

public enum WtMethod
{
    Auto,
    AppAuth,
    Legacy,
}
