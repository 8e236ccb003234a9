/*
 * Computes a per-frame gravity vector from the device accelerometer, or from the arrow and page
 * keys when there is no accelerometer reading, along with raw and smoothed rotation-rate,
 * user-acceleration and gravity readings. Detect must be called once per frame. It fills gravity
 * first, then the derived readings. It then either flattens the raw reading into a unit vector for
 * Pinball mode, or hands all readings to UCHook.AdjustPhysicsGravity, whose result becomes
 * Gravity. The smoothed Acc* values carry state from one call to the next.
 */
using UnityEngine;

public class Gyro
{
    private Vector3 gravity;

    public Vector3 Gravity
    {
        get { return gravity; }
    }

    public Vector3 RotationRate { get; private set; }

    public Vector3 AccRotationRate { get; private set; }

    public Vector3 UserAccel { get; private set; }

    public Vector3 AccUserAccel { get; private set; }

    public Vector3 GyroGravity { get; private set; }

    public Vector3 GyroAccGravity { get; private set; }

    public void Detect()
    {
        // Order matters: in the editor DetectByGyro copies gravity, so gravity must already be set
        // here.
        DetectByAccelerometer();
        DetectByGyro();
        if (WaterToss.Model.WaterTank.Simulation == WaterTank.SimulationType.Pinball)
        {
            // Pinball uses only the screen-plane components, so z is zeroed and the result is unit
            // length; the FluidOption scale is not applied on this path.
            gravity = new Vector3(GyroGravity.x, GyroGravity.y, 0f).normalized;
        }
        else
        {
            gravity = UCHook.AdjustPhysicsGravity(gravity, RotationRate, AccRotationRate, UserAccel, AccUserAccel, GyroGravity, GyroAccGravity);
        }
    }

    private void DetectByAccelerometer()
    {
        Vector3 acceleration = Input.acceleration;
        // A zero vector means there is no accelerometer reading, so the keyboard fallback below
        // builds the direction instead.
        if (acceleration.sqrMagnitude > 0f)
        {
            gravity.x = acceleration.x;
            gravity.y = acceleration.y;
            // The z sign is flipped relative to Input.acceleration; x and y are copied as is.
            gravity.z = -acceleration.z;
        }
        else
        {
            gravity = Vector3.zero;
            if (Input.GetKey(KeyCode.UpArrow))
            {
                gravity.y += 1f;
            }
            if (Input.GetKey(KeyCode.DownArrow))
            {
                gravity.y -= 1f;
            }
            if (Input.GetKey(KeyCode.LeftArrow))
            {
                gravity.x -= 1f;
            }
            if (Input.GetKey(KeyCode.RightArrow))
            {
                gravity.x += 1f;
            }
            if (Input.GetKey(KeyCode.PageUp))
            {
                gravity.z += 1f;
            }
            if (Input.GetKey(KeyCode.PageDown))
            {
                gravity.z -= 1f;
            }
            // With no key held the direction falls back to straight down; opposing keys cancel,
            // e.g. Up plus Down gives zero and also falls back.
            if (gravity.sqrMagnitude == 0f)
            {
                gravity = new Vector3(0f, -1f, 0f);
            }
            // Normalizing keeps diagonals at unit length, e.g. Up plus Right (1,1,0) becomes about
            // (0.707,0.707,0).
            gravity = gravity.normalized;
        }
        // Both branches are scaled here, but the accelerometer branch is not normalized first, so
        // its magnitude follows the raw reading (about 1 g at rest).
        gravity *= (float)FluidOption.Gravity;
    }

    private void DetectByGyro()
    {
        if (Application.isEditor)
        {
            RotationRate = Vector3.zero;
            AccRotationRate = Vector3.zero;
            UserAccel = Vector3.zero;
            AccUserAccel = Vector3.zero;
            // In the editor the gyro readings mirror the already-scaled gravity, and smoothing is
            // bypassed.
            GyroGravity = gravity;
            GyroAccGravity = GyroGravity;
        }
        else
        {
            // Each Acc* value is an exponential moving average, new = coef*old + (1-coef)*current;
            // e.g. coef 0.8, old 0, current 1 gives 0.2, and a coef nearer 1 smooths more.
            float coef = TempVariable.S4.Accumulation_Coef;
            float rest = 1f - coef;
            Vector3 acceleration = Input.acceleration;
            Vector3 rotation;
            // The rotation rate is approximated from acceleration with fixed per-axis gains, not
            // read from a gyroscope.
            rotation.x = -acceleration.z * 1.7f;
            rotation.y = acceleration.x * 1.3f;
            rotation.z = acceleration.y * 1.3f;
            RotationRate = rotation;
            AccRotationRate = coef * AccRotationRate + rest * RotationRate;
            // UserAccel is always zero here, so AccUserAccel decays toward zero.
            UserAccel = Vector3.zero;
            AccUserAccel = coef * AccUserAccel + rest * UserAccel;
            GyroGravity = Input.acceleration;
            GyroAccGravity = coef * GyroAccGravity + rest * GyroGravity;
        }
    }
}
