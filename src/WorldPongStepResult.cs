/*
 * Flags a Pong step returns, which combine; Serve is another name for ServeStarted (16).
 */
namespace PribeZa;

using System.Text.Json.Nodes;

[Flags]
internal enum WorldPongStepResult
{
	None = 0,
	BallMoved = 1,
	PaddleReflected = 2,
	Goal = 4,
	GameOver = 8,
	ServeStarted = 16,
	Serve = ServeStarted,
	Playing = 32,
}
