/*
 * WorldBoardTurnRules decides whether a user may act on the current turn, and both board games
 * here use it. WorldTicTacToeItemState plays tic-tac-toe on a square grid from 3 to 10 cells wide
 * with a win length between 3 and the grid size, storing cells in a row-major string of '0', '1'
 * and '2'. Place maps a normalized point to a cell, claims seats and applies the mark, then
 * FindWinningLine scans for a run of WinLength marks and records where it starts and which way it
 * goes. Runtime state carries only size, turn, winner, board and players, so the winning line is
 * recomputed after a restore.
 */
namespace PribeZa;

internal static class WorldBoardTurnRules
{
    /// <summary>
    /// With fixed players, a claimed seat admits only its owner, and an unclaimed seat refuses
    /// whoever holds the other one; e.g. on turn 2 with black "a" and white "", user "a" is blocked
    /// and "b" may play.
    /// </summary>
    public static bool IsBlocked(
        bool fixPlayers,
        int turn,
        string blackPlayerId,
        string whitePlayerId,
        string userId)
    {
        if (!fixPlayers) return false;

        string current = turn == 1 ? blackPlayerId : whitePlayerId;
        string next = turn == 1 ? whitePlayerId : blackPlayerId;
        return current.Length > 0
            ? !string.Equals(current, userId, StringComparison.Ordinal)
            : string.Equals(next, userId, StringComparison.Ordinal);
    }
}

internal sealed class WorldTicTacToeItemState : WorldItemState
{
    public const int MinGridSize = 3;
    public const int MaxGridSize = 10;
    public const int MinWinLength = 3;
    /// <summary>
    /// Nine cells match the default 3×3 grid.
    /// </summary>
    private string board = new('0', 9);
    /// <summary>
    /// The winning line is a start index plus row and column steps; -1 means no line is recorded.
    /// </summary>
    private int winningStart = -1;
    private int winningRowStep;
    private int winningColumnStep;

    public override WorldItemKind Kind => WorldItemKind.TicTacToe;
    public int GridSize { get; set; } = 3;
    public int WinLength { get; set; } = 3;
    public bool FixPlayers { get; set; } = true;
    public bool IsStarted { get; private set; }
    public int Turn { get; private set; } = 1;
    public int Winner { get; private set; }
    public string Board => board;
    public string BlackPlayerId { get; private set; } = "";
    public string BlackPlayerName { get; private set; } = "";
    public string WhitePlayerId { get; private set; } = "";
    public string WhitePlayerName { get; private set; } = "";
    public string CurrentPlayerName => Turn == 1 ? BlackPlayerName : WhitePlayerName;

    /// <summary>
    /// Converts the stored start and direction to end cells; e.g. size 3, win 3, start 2 and steps
    /// (1, -1) give (0,2) to (2,0).
    /// </summary>
    public bool TryGetWinningLine(
        out int startRow,
        out int startColumn,
        out int endRow,
        out int endColumn)
    {
        startRow = startColumn = endRow = endColumn = 0;
        if ((Winner is < 1 or > 2) || winningStart < 0) return false;
        startRow = winningStart / GridSize;
        startColumn = winningStart % GridSize;
        endRow = startRow + (winningRowStep * (WinLength - 1));
        endColumn = startColumn + (winningColumnStep * (WinLength - 1));
        return true;
    }

    public override WorldItemConfiguration CreateConfiguration()
    {
        return new WorldItemConfiguration
        {
            GridSize = GridSize,
            WinLength = WinLength,
            FixPlayers = FixPlayers,
        };
    }

    public override void ApplyConfiguration(WorldItemConfiguration configuration)
    {
        bool fixPlayers = configuration.FixPlayers ?? true;
        if (fixPlayers != FixPlayers) { FixPlayers = fixPlayers; ClearPlayers(); }
        // A null GridSize keeps the current size, but a null WinLength defaults to the full size,
        // e.g. a size of 5 gives a win length of 5.
        int size = Math.Clamp(configuration.GridSize ?? GridSize, MinGridSize, MaxGridSize);
        int win = Math.Clamp(configuration.WinLength ?? size, MinWinLength, size);
        // Any change of size or win length, or a board of the wrong length, wipes the board and
        // seats through Reset.
        if (size == GridSize && win == WinLength && board.Length == size * size) return;
        GridSize = size;
        WinLength = win;
        Reset();
    }

    public override WorldItemRuntimeState CreateRuntimeState()
    {
        return new WorldItemRuntimeState
        {
            Running = IsStarted,
            Value = $"{GridSize}|{Turn}|{Winner}|{board}",
            Player1Id = BlackPlayerId,
            Player1Name = BlackPlayerName,
            Player2Id = WhitePlayerId,
            Player2Name = WhitePlayerName,
        };
    }

    public override void ApplyRuntimeState(WorldItemRuntimeState runtime)
    {
        string[] data = (runtime.Value ?? "").Split('|');
        if (data.Length != 4
            || !int.TryParse(data[0], out int size)
            || !int.TryParse(data[1], out int turn)
            || !int.TryParse(data[2], out int winner))
        {
            return;
        }

        size = Math.Clamp(size, MinGridSize, MaxGridSize);
        // The board length must match the clamped size, so a stated size of 12 becomes 10 and
        // needs exactly 100 cells.
        if (data[3].Length != size * size || data[3].Any(x => x is not (>= '0' and <= '2'))) return;
        GridSize = size;
        // WinLength is not in the runtime string, so the configured value is kept, only shrunk to
        // fit a smaller grid.
        WinLength = Math.Clamp(WinLength, MinWinLength, size);
        IsStarted = runtime.Running ?? IsStarted;
        Turn = Math.Clamp(turn, 1, 2);
        Winner = Math.Clamp(winner, 0, 3);
        board = data[3];
        BlackPlayerId = NormalizePlayerValue(runtime.Player1Id, 128);
        BlackPlayerName = NormalizePlayerValue(runtime.Player1Name, 64);
        WhitePlayerId = NormalizePlayerValue(runtime.Player2Id, 128);
        WhitePlayerName = NormalizePlayerValue(runtime.Player2Name, 64);
        // The line is rebuilt from the board because its position is not serialized.
        if (Winner is 1 or 2) FindWinningLine(Winner);
        else winningStart = -1;
    }

    public WorldBoardMoveResult Place(
        string userId,
        string playerName,
        double normalizedX,
        double normalizedY)
    {
        userId = NormalizePlayerValue(userId, 128);
        playerName = NormalizePlayerValue(playerName, 64);
        if (!IsStarted || Winner != 0 || userId.Length == 0)
            return WorldBoardMoveResult.Ignored;

        // Same truncate-and-clamp mapping as Othello, e.g. 0.5 on a 4-wide grid gives column 2.
        int column = Math.Clamp((int)(normalizedX * GridSize), 0, GridSize - 1);
        int row = Math.Clamp((int)(normalizedY * GridSize), 0, GridSize - 1);
        int index = row * GridSize + column;
        // Only empty cells accept a mark; an occupied cell is ignored before any seat is claimed.
        if (board[index] != '0') return WorldBoardMoveResult.Ignored;
        if (FixPlayers)
        {
            if (WorldBoardTurnRules.IsBlocked(
                FixPlayers,
                Turn,
                BlackPlayerId,
                WhitePlayerId,
                userId))
            {
                return WorldBoardMoveResult.Ignored;
            }
            if ((Turn == 1 ? BlackPlayerId : WhitePlayerId).Length == 0)
            {
                if (Turn == 1)
                {
                    BlackPlayerId = userId;
                    BlackPlayerName = playerName.Length > 0 ? playerName : userId;
                }
                else
                {
                    WhitePlayerId = userId;
                    WhitePlayerName = playerName.Length > 0 ? playerName : userId;
                }
            }
        }

        char[] next = board.ToCharArray();
        next[index] = (char)('0' + Turn);
        board = new string(next);
        // The win check runs first, so a move that fills the last cell and completes a line counts
        // as a win, not a draw; Turn only flips while the game continues.
        if (FindWinningLine(Turn)) Winner = Turn;
        else if (!board.Contains('0')) Winner = 3;
        else Turn = Turn == 1 ? 2 : 1;
        return Winner != 0
            ? WorldBoardMoveResult.Completed
            : WorldBoardMoveResult.Placed;
    }

    public bool IsOtherPlayersTurn(string userId)
    {
        userId = NormalizePlayerValue(userId, 128);
        return IsStarted
            && Winner == 0
            && WorldBoardTurnRules.IsBlocked(
                FixPlayers,
                Turn,
                BlackPlayerId,
                WhitePlayerId,
                userId);
    }

    public void Reset()
    {
        board = new string('0', GridSize * GridSize);
        winningStart = -1;
        IsStarted = false;
        Turn = 1;
        Winner = 0;
        ClearPlayers();
    }

    private void ClearPlayers()
    {
        BlackPlayerId = "";
        BlackPlayerName = "";
        WhitePlayerId = "";
        WhitePlayerName = "";
    }

    public void Start()
    {
        Reset();
        IsStarted = true;
    }

    /// <summary>
    /// Tries each cell holding the mark as a line start in four directions, returning the first run
    /// of win marks found; winningStart is cleared first so a failed search leaves no stale line.
    /// </summary>
    private bool FindWinningLine(int player)
    {
        winningStart = -1;
        char mark = (char)('0' + player);
        int size = GridSize;
        // Clamped again so a WinLength larger than the grid cannot push the search out of bounds.
        int win = Math.Clamp(WinLength, MinWinLength, size);
        if (board.Length != size * size) return false;
        for (int row = 0; row < size; row++)
        {
            for (int column = 0; column < size; column++)
            {
                if (board[row * size + column] != mark) continue;
                foreach ((int rowStep, int columnStep) in LineDirections)
                {
                    int endRow = row + rowStep * (win - 1);
                    int endColumn = column + columnStep * (win - 1);
                    // Checking the end cell first keeps every index the loop below reads on the
                    // board.
                    if (endRow < 0 || endRow >= size || endColumn < 0 || endColumn >= size)
                        continue;
                    // The start cell already matches, so counting begins at 1.
                    int count = 1;
                    while (count < win
                        && board[(row + rowStep * count) * size + column + columnStep * count]
                            == mark)
                    {
                        count++;
                    }
                    if (count >= win)
                    {
                        winningStart = row * size + column;
                        winningRowStep = rowStep;
                        winningColumnStep = columnStep;
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Right, down, down-right and down-left cover every line once from its top or left end.
    /// </summary>
    private static readonly (int Row, int Column)[] LineDirections = [(0, 1), (1, 0), (1, 1), (1, -1)];

    /// <summary>
    /// Null becomes empty; text is trimmed, then cut to maxLength characters.
    /// </summary>
    private static string NormalizePlayerValue(string value, int maxLength)
    {
        string text = (value ?? "").Trim();
        return text.Length <= maxLength ? text : text[..maxLength];
    }
}
