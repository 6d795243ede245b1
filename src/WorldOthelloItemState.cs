/*
 * Runs an 8×8 Othello game whose board is a 64-character row-major string, where '0' is empty, '1'
 * is black and '2' is white. Place turns a normalized point into a cell and asks Flips which discs
 * it would capture. It then checks seat ownership through WorldBoardTurnRules, lets the first
 * mover claim an empty seat, applies the move and either passes the turn or ends the game. One
 * level of undo lives in previousBoard and previousTurn. CreateRuntimeState and ApplyRuntimeState
 * carry the whole game, players included, through a pipe-separated string.
 */
namespace PribeZa;

internal sealed class WorldOthelloItemState : WorldItemState
{
    private const int Size = 8;
    /// <summary>
    /// Cell (row, column) lives at index row * 8 + column.
    /// </summary>
    private string board = "";
    /// <summary>
    /// Empty when no undo is available; Place fills it with the 64-character board from before the
    /// move.
    /// </summary>
    private string previousBoard = "";
    /// <summary>
    /// 0 alongside an empty previousBoard; 1 or 2 is the player whose move Undo rewinds.
    /// </summary>
    private int previousTurn;

    public WorldOthelloItemState()
    {
        Reset();
    }

    public override WorldItemKind Kind => WorldItemKind.Othello;
    public bool IsStarted { get; private set; }
    public int Turn { get; private set; } = 1;
    public int Winner { get; private set; }
    public string Board => board;
    public string BlackPlayerId { get; private set; } = "";
    public string BlackPlayerName { get; private set; } = "";
    public string WhitePlayerId { get; private set; } = "";
    public string WhitePlayerName { get; private set; } = "";
    public bool FixPlayers { get; set; } = true;
    public int BlackCount => board.Count(x => x == '1');
    public int WhiteCount => board.Count(x => x == '2');
    /// <summary>
    /// True only after a move since the last Reset or Undo, or after restoring a state that carried
    /// a previous board.
    /// </summary>
    public bool CanUndo => previousBoard.Length == 64;
    public string CurrentPlayerName => Turn == 1 ? BlackPlayerName : WhitePlayerName;

    public override WorldItemConfiguration CreateConfiguration()
    {
        return new WorldItemConfiguration { FixPlayers = FixPlayers };
    }

    public override void ApplyConfiguration(WorldItemConfiguration configuration)
    {
        // A null setting counts as fixed players; actually switching the mode forgets both seats,
        // while an unchanged value keeps them.
        bool fixPlayers = configuration.FixPlayers ?? true;
        if (fixPlayers == FixPlayers) return;
        FixPlayers = fixPlayers;
        ClearPlayers();
    }

    public override WorldItemRuntimeState CreateRuntimeState()
    {
        // Value is "Turn|Winner|previousTurn|board|previousBoard"; a fresh game gives "1|0|0|<64
        // cells>|", where the empty last field still makes five parts.
        return new WorldItemRuntimeState
        {
            Running = IsStarted,
            Value = $"{Turn}|{Winner}|{previousTurn}|{board}|{previousBoard}",
            Player1Id = BlackPlayerId,
            Player1Name = BlackPlayerName,
            Player2Id = WhitePlayerId,
            Player2Name = WhitePlayerName,
        };
    }

    public override void ApplyRuntimeState(WorldItemRuntimeState runtime)
    {
        string[] data = (runtime.Value ?? "").Split('|');
        // Any malformed field rejects the whole update and leaves every property as it was; an
        // empty previous board is allowed and means no undo.
        if (data.Length != 5
            || !int.TryParse(data[0], out int turn)
            || !int.TryParse(data[1], out int winner)
            || !int.TryParse(data[2], out int previousPlayer)
            || !ValidBoard(data[3])
            || (data[4].Length > 0 && !ValidBoard(data[4])))
        {
            return;
        }
        // A null Running keeps the current started flag.
        IsStarted = runtime.Running ?? IsStarted;
        Turn = Math.Clamp(turn, 1, 2);
        // Winner 0 means ongoing, 1 black, 2 white and 3 a draw.
        Winner = Math.Clamp(winner, 0, 3);
        previousTurn = Math.Clamp(previousPlayer, 0, 2);
        board = data[3];
        previousBoard = data[4];
        BlackPlayerId = NormalizePlayerValue(runtime.Player1Id, 128);
        BlackPlayerName = NormalizePlayerValue(runtime.Player1Name, 64);
        WhitePlayerId = NormalizePlayerValue(runtime.Player2Id, 128);
        WhitePlayerName = NormalizePlayerValue(runtime.Player2Name, 64);
    }

    public WorldBoardMoveResult Place(
        string userId,
        string playerName,
        double normalizedX,
        double normalizedY)
    {
        userId = NormalizePlayerValue(userId, 128);
        playerName = NormalizePlayerValue(playerName, 64);
        if (!IsStarted || Winner != 0 || userId.Length == 0) return WorldBoardMoveResult.Ignored;

        // Truncation plus clamping keeps edge clicks on the board: 0.99 * 8 = 7.92 gives 7, 1.0
        // gives 8 clamped to 7, and -0.1 gives 0.
        int column = Math.Clamp((int)(normalizedX * Size), 0, Size - 1);
        int row = Math.Clamp((int)(normalizedY * Size), 0, Size - 1);
        // Legality is checked before seat handling, so an illegal click never claims a seat.
        List<int> flips = Flips(row, column, Turn);
        if (flips.Count == 0) return WorldBoardMoveResult.Ignored;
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
            // The first legal mover for an unclaimed colour takes that seat; a blank name falls
            // back to the id.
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
        // Snapshot taken before mutation so Undo can restore exactly this position and mover.
        previousBoard = board;
        previousTurn = Turn;
        char[] next = board.ToCharArray();
        next[row * Size + column] = Mark(Turn);
        foreach (int index in flips) next[index] = Mark(Turn);
        board = new string(next);
        int other = Turn == 1 ? 2 : 1;
        // If the opponent has a move the turn passes; if only the mover can continue, Turn stays
        // put as a pass; if neither can move, the disc counts decide the result (3 for a tie).
        if (HasLegalMove(other)) Turn = other;
        else if (!HasLegalMove(Turn))
        {
            Winner = BlackCount == WhiteCount ? 3 : BlackCount > WhiteCount ? 1 : 2;
            return WorldBoardMoveResult.Completed;
        }
        return WorldBoardMoveResult.Placed;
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

    public bool Undo()
    {
        if (!CanUndo) return false;
        board = previousBoard;
        // A restored state can hold previousTurn 0 with a valid previous board, so black is
        // assumed then.
        Turn = previousTurn is 1 or 2 ? previousTurn : 1;
        Winner = 0;
        // Clearing here limits undo to a single step.
        previousBoard = "";
        previousTurn = 0;
        return true;
    }

    public void Reset()
    {
        // The centre four cells get the standard start: (3,3) and (4,4) white, (3,4) and (4,3)
        // black.
        char[] next = new string('0', Size * Size).ToCharArray();
        next[3 * Size + 3] = '2';
        next[3 * Size + 4] = '1';
        next[4 * Size + 3] = '1';
        next[4 * Size + 4] = '2';
        board = new string(next);
        previousBoard = "";
        previousTurn = 0;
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

    private bool HasLegalMove(int player)
    {
        for (int row = 0; row < Size; row++)
        for (int column = 0; column < Size; column++) if (Flips(row, column, player).Count > 0) return true;
        return false;
    }

    /// <summary>
    /// Walks all eight directions from an empty cell, gathers each run of opponent discs and keeps
    /// it only when a disc of the player closes it; an empty result means the move is illegal.
    /// </summary>
    private List<int> Flips(int row, int column, int player)
    {
        List<int> result = [];
        if (board[row * Size + column] != '0') return result;
        int opponent = player == 1 ? 2 : 1;
        for (int dy = -1; dy <= 1; dy++)
        for (int dx = -1; dx <= 1; dx++)
        {
            if (dx == 0 && dy == 0) continue;
            List<int> line = [];
            int x = column + dx, y = row + dy;
            while (x >= 0 && x < Size && y >= 0 && y < Size && board[y * Size + x] == Mark(opponent))
            {
                line.Add(y * Size + x); x += dx; y += dy;
            }
            // A run that reaches the edge or an empty cell is dropped rather than flipped.
            if (line.Count > 0 && x >= 0 && x < Size && y >= 0 && y < Size && board[y * Size + x] == Mark(player)) result.AddRange(line);
        }
        return result;
    }

    /// <summary>
    /// Maps player 1 or 2 to the board characters '1' or '2'.
    /// </summary>
    private static char Mark(int player) { return (char)('0' + player); }

    private static bool ValidBoard(string value) => value.Length == 64 && value.All(x => x is '0' or '1' or '2');

    /// <summary>
    /// Null becomes empty; text is trimmed, then cut to maxLength characters.
    /// </summary>
    private static string NormalizePlayerValue(string value, int maxLength)
    {
        string text = (value ?? "").Trim();
        return text.Length <= maxLength ? text : text[..maxLength];
    }
}
