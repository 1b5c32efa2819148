/*
 * Reports whether the cursor position has stayed unchanged for a set time.
 */
namespace WallpaperMusic;

internal sealed class CursorIdleState
{
    private int _x;
    private int _y;
    private bool _initialized;
    private double _lastMove;

    public void Reset() => _initialized = false;

    public bool Update(int x, int y, double now, bool enabled, double seconds)
    {
        if (!_initialized || x != _x || y != _y)
        {
            _initialized = true;
            _x = x;
            _y = y;
            _lastMove = now;
        }
        // Time counts from the first sample after Reset or from the last move; when disabled the
        // result is always false.
        return enabled && now - _lastMove >= seconds;
    }
}
