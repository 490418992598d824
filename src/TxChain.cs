// SKELETON (to be replaced)
namespace IaxTest;
public sealed class TxChain
{
    public double GainDb { get; set; }
    public int LowCutHz { get; set; }
    public void Process(short[] frame, out int maxDelta, out double cutLevel) => throw new NotImplementedException();
}
