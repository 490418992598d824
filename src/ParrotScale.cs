// SKELETON (to be replaced)
namespace IaxTest;
public static class ParrotScale
{
    public static string Verdict(double db) => throw new NotImplementedException();
}
