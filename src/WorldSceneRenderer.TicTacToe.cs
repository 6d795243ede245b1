namespace PribeZa;

internal sealed partial class WorldSceneRenderer
{
    /// <summary>
    /// The free-mode turn label from the prebuilt texts: turn 1 is black, 2 white; win length 0
    /// picks the text without a win-length note, lengths past 10 are clamped.
    /// </summary>
    private static string TicTacToeFreeTurnText(int turn, int winLength)
    {
        var texts = TicTacToeFreeTurnTexts[turn == 2 ? 1 : 0];
        return texts[System.Math.Clamp(winLength, 0, texts.Length - 1)];
    }
}
