namespace PribeZa;

/// <summary>位置とサイズの窓で入力された枠・回転・反転。</summary>
internal readonly record struct WorldTransformInput(WorldRect Rect, double Rotation, WorldFlip Flip);
