namespace PribeZa;

// Used by the receive streams (AudioStream).

/// <summary>受信シーケンスが一定数、継続して大きく戻ったら相手の側の再起動と判断する検出器。
/// 作り直した相手は番号もタイムスタンプも0に戻るため、どちらも信頼せずに数える。
/// 順序を大きく飛ばした到着とは逆向きの差で、連続した一定数でだけ立つため混同しない。</summary>
public struct PeerSeqRestartDetector
{
    public const int BackwardDiff = 64;
    public const int RunPackets = 8;
    private int backwardRun;

    /// <summary>大きく戻るたび1増え、<see cref="RunPackets"/> に達したら true を返して数え直す。
    /// 先へ進んだ、または誤差の範囲にとどまったときは数え直して false を返す。</summary>
    public bool OnBackward(short diff)
    {
        // The short diff wraps at 16 bits, so only a jump back of more than 64 counts; small
        // reordering resets the run.
        if (diff < -BackwardDiff)
        {
            if (++backwardRun >= RunPackets)
            {
                backwardRun = 0;
                return true;
            }
            return false;
        }
        backwardRun = 0;
        return false;
    }

    public void Reset() => backwardRun = 0;
}
