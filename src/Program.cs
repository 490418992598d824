// SKELETON (to be replaced)
namespace IaxTest;
public static class Program
{
    public static int Main(string[] args) => 0;
}
