using System.Diagnostics;

namespace Lucent.Visualizer;

/// <summary>
/// What the pointer is doing over the screen right now. This covers where it is,
/// how fast it's moving and whether a button is down. The values are smoothed
/// so that a visualiser can stir the picture with them.
///
/// The window's pointer events record positions and buttons under a lock.
/// <c>Update</c> reads them once a frame.
///
/// Position is normalised so that the screen spans -1..1 in y. The x value is
/// stretched by the screen's aspect.
/// </summary>
public sealed class PointerStir
{
	readonly object _gate = new();
	double _x;
	double _y;
	bool _inside;
	bool _held;
	long _movedAt; // Stopwatch timestamp
	const double MovingSeconds = 0.15;          // how recently the pointer must have moved to count as moving
	const float BallDamping = 2.5f;             // the ball drifts on at a steadily diminishing rate after a release
	long _lastUpdate; // Stopwatch timestamp, 0 until the first Update

	bool _wasHeld;
	float _ballVelocityX;
	float _ballVelocityY;

	/// <summary>When off, the pointer counts as neither inside the window nor held.</summary>
	public bool On { get; set; } = true;

	/// <summary>The pointer's position in that space.</summary>
	public float X { get; private set; }

	public float Y { get; private set; }

	/// <summary>How fast it's travelling, in those units per second, smoothed.</summary>
	public float VelocityX { get; private set; }

	public float VelocityY { get; private set; }

	/// <summary>How much there is to follow, 0..1. It is high while the pointer moves, eases off once the pointer is still, and fades to nothing when it isn't over the window.</summary>
	public float Strength { get; private set; }

	/// <summary>1 while a button is down, else 0.</summary>
	public float Grab { get; private set; }

	/// <summary>Where the ball tied to the pointer has got to. It eases towards the pointer while held, then drifts on after release. It uses the same space as <see cref="X"/>/<see cref="Y"/>.</summary>
	public float BallX { get; private set; }

	public float BallY { get; private set; }

	/// <summary>Where the ball was placed when it was last brought back in.</summary>
	public float BallFromX { get; private set; }

	public float BallFromY { get; private set; }

	/// <summary>Rises towards 1 while the button is held and falls to 0 after release.</summary>
	public float BallHeld { get; private set; }

	/// <summary>Seconds since the ball was last placed under the pointer, capped at 1000.</summary>
	public float BallAge { get; private set; }

	/// <summary>Records where the pointer is now.</summary>
	public void MovedTo(double x, double y)
	{
		lock (_gate)
		{
			// Only mark a move as real if the pointer actually moved, so that
			// repeated reports of the same position don't keep the stir alive.
			if (_inside && x == _x && y == _y)
				return;
			_x = x;
			_y = y;
			_inside = true;
			_movedAt = Stopwatch.GetTimestamp();
		}
	}

	/// <summary>The pointer has left the window.</summary>
	public void Left()
	{
		lock (_gate)
			_inside = false;
	}

	/// <summary>Where the button went down. A press counts as a move as well as the start of the grip.</summary>
	public void Pressed(double x, double y)
	{
		MovedTo(x, y);
		lock (_gate)
			_held = true;
	}

	public void Released()
	{
		lock (_gate)
			_held = false;
	}

	/// <summary>Recomputes the position, velocity, strength and ball from the most recently recorded pointer state. The results are smoothed so that none of them jumps between frames.</summary>
	public void Update(float aspect)
	{
		double x, y;
		bool inside, held;
		long movedAt;
		lock (_gate)
		{
			x = _x;
			y = _y;
			inside = _inside;
			held = _held;
			movedAt = _movedAt;
		}
		if (!On)
		{
			inside = false;
			held = false;
		}
		// A held button keeps the pointer counted as inside, so dragging outside the window still
		// tracks and stirs.
		inside |= held;
		Grab = held ? 1f : 0f;

		long now = Stopwatch.GetTimestamp();
		// The first Update has no previous timestamp, so its step is 0 and nothing moves. Later
		// steps are capped at 0.1 s, so a stall of, say, 2 s advances the smoothing and ball by
		// only 0.1 s.
		float deltaTime = _lastUpdate == 0 ? 0f : (float)Math.Min((now - _lastUpdate) / (double)Stopwatch.Frequency, 0.1);
		_lastUpdate = now;

		// Moving means a recorded move within the last 0.15 s. A pointer that is inside but still
		// for longer reads as not moving, and Strength eases towards 0.
		bool moving = inside && (now - movedAt) / (double)Stopwatch.Frequency < MovingSeconds;

		// (2x-1) maps 0..1 to -1..1.
		float px = (float)((x - 0.5) * 2 * aspect);
		float py = (float)((y - 0.5) * 2);

		// Tracking restarts from the current position when the pointer comes back,
		// so the first frame after it returns doesn't read as a jump.
		if (!inside)
			_tracking = false;
		else if (!_tracking)
		{
			_tracking = true;
			_lastX = px;
			_lastY = py;
			X = px;
			Y = py;
		}

		float vx = 0f;
		float vy = 0f;
		// With a zero step there is no velocity to measure, so the last position and velocity are
		// kept rather than dividing by zero.
		if (_tracking && deltaTime > 0f)
		{
			vx = (px - _lastX) / deltaTime;
			vy = (py - _lastY) / deltaTime;
			_lastX = px;
			_lastY = py;
			X = px;
			Y = py;
		}

		// A frame-rate independent ease with a 0.08 s time constant. At 60 fps each frame closes
		// about 19% of the gap.
		float velocitySmoothing = deltaTime > 0f ? 1f - MathF.Exp(-deltaTime / 0.08f) : 0f;
		VelocityX += velocitySmoothing * (vx - VelocityX);
		VelocityY += velocitySmoothing * (vy - VelocityY);

		UpdateBall(held, deltaTime);

		float target = moving ? 1f : 0f;
		// Strength rises with a 0.08 s time constant while moving and falls with a 0.4 s one, so
		// it lingers briefly after the pointer stops.
		float smoothing = deltaTime > 0f ? 1f - MathF.Exp(-deltaTime / (moving ? 0.08f : 0.4f)) : 0f;
		Strength += smoothing * (target - Strength);
		// Snapped to exactly 0 so a faded stir reads as off rather than a tiny tail that never
		// quite reaches zero.
		if (Strength < 0.001f)
			Strength = 0f;
	}

	/// <summary>While held, the ball eases towards the pointer and takes on the pointer's velocity. After release it drifts on with that velocity at a steadily diminishing rate.</summary>
	void UpdateBall(bool held, float deltaTime)
	{
		if (held)
		{
			// A new press only restarts the ball once the previous hold has faded below 0.02. A
			// quick re-press keeps the ball where it is and eases it on from there.
			if (!_wasHeld && BallHeld < 0.02f)
			{
				// Being brought back in after it faded out: start under the
				// pointer rather than tweening over from wherever it last was.
				BallX = BallFromX = X;
				BallY = BallFromY = Y;
				BallAge = 0f;
			}
			float delaySmoothing = deltaTime > 0f ? 1f - MathF.Exp(-deltaTime / 0.05f) : 0f;
			BallX += delaySmoothing * (X - BallX);
			BallY += delaySmoothing * (Y - BallY);
			// The velocity is copied every held frame, so on release the ball carries on at the
			// pointer's last smoothed velocity.
			_ballVelocityX = VelocityX;
			_ballVelocityY = VelocityY;
		}
		else
		{
			// After release the velocity shrinks by e^(-2.5 t). The total further drift is
			// velocity / 2.5, so at 1 unit/s the ball travels about 0.4 more.
			BallX += _ballVelocityX * deltaTime;
			BallY += _ballVelocityY * deltaTime;
			// What e^(-BallDamping*t) amounts to over this frame, applied in one multiply.
			float remaining = MathF.Exp(-BallDamping * deltaTime);
			_ballVelocityX *= remaining;
			_ballVelocityY *= remaining;
		}

		_wasHeld = held;
		// Capped so the age stays a modest float instead of growing without bound over a long
		// session.
		BallAge = Math.Min(BallAge + deltaTime, 1000f);

		// Rises quickly while held and fades more slowly after release.
		float heldTarget = held ? 1f : 0f;
		float strengthSmoothing = deltaTime > 0f ? 1f - MathF.Exp(-deltaTime / (held ? 0.1f : 0.45f)) : 0f;
		BallHeld += strengthSmoothing * (heldTarget - BallHeld);
		if (BallHeld < 0.001f)
			BallHeld = 0f;
	}

	// The pointer position last tracked, used for this frame's velocity.
	bool _tracking;
	float _lastX;
	float _lastY;
}
