/*
 * Runs a 2D grid fluid simulation of density and velocity inside solid obstacles. The simulation
 * can be spread over one, two or three calls per step, and readers get values blended between the
 * last two finished steps. Each Update call runs the phase method at interpolateIndex and advances
 * the index, while the numerical solving is delegated to Fluid2Simulator. A step finishes only
 * when PostUpdate swaps the prev/next snapshots and copies the live fields into next. Obstacles
 * are first marked in obstaclesBlock, and UpdateObstacles must then run to rebuild the bitmask
 * array that every solver call reads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;



/// <summary>
/// Public accessors take interior coordinates 0..Width-1 and 0..Height-1, or normalized 0..1
/// positions, and map them into a grid padded by one cell on every side.
/// </summary>
public class Fluid2
{
    public int Width;
    public int Height;
    /// <summary>
    /// Read from the options in the constructor and passed only to the simulator, so changing it
    /// later has no effect.
    /// </summary>
    public int IterationCount;

    /// <summary>
    /// Stride of one padded row, Width + 2; for example Width 64 gives 66, and interior cell (x, y)
    /// sits at x + 1 + (y + 1) * 66.
    /// </summary>
    public int RowSize;
    /// <summary>
    /// Length of every field array, (Width + 2) * (Height + 2), which includes the border ring.
    /// </summary>
    public int Size;

    /// <summary>
    /// Fixed step passed to every advection; the deltaTime arguments of the update methods are not
    /// used for this.
    /// </summary>
    private float dt;
    private float[] dens1;
    private float[] dens2;

    /// <summary>
    /// Live fields (1) and scratch fields (2); the three-phase path swaps these references, so
    /// between its phases xVel1 may point at the other array.
    /// </summary>
    private float[] xVel1, xVel2, yVel1, yVel2; //methode1
    /// <summary>
    /// prev holds the step before last and next the last finished step; PostUpdate rotates them.
    /// </summary>
    private float[] prevXVel, prevYVel, prevDens; //methode4
    private float[] nextXVel, nextYVel, nextDens; //methode4
    /// <summary>
    /// Blended output written only by Interpolate and read by the accessors when more than one
    /// phase is used.
    /// </summary>
    private float[] intmXVel, intmYVel, intmDens; //methode4

    /// 障害物
    /// 0:通常セル
    /// 1:固体
    /// 2:境界(下端)
    /// 4:境界(左右上端)
    private int[] obstaclesBlock; //方界を取る際、番号がそのままなので、使いづらい

    /// <summary>
    /// Per padded cell bitmask built by UpdateObstacles: bit 1 means solid, and bits 2, 4, 8 and 16
    /// mean the left, down, right and up face is open.
    /// </summary>
    private int[] obstaclesBlock2;
    /// <summary>
    /// One list per solid cell, holding [x, y, face count, face codes...], rebuilt by each
    /// UpdateObstacles call.
    /// </summary>
    private IList<IList<int>> obstaclesBound;

    /// <summary>
    /// Index of the phase the next Update call will run, always in 0..interpolateCount-1.
    /// </summary>
    private int interpolateIndex; //method4
    private int interpolateCount; //method4
    private UpdateFunctor[] updateFuncs;//method4

    private Fluid2Simulator simulator;

    /// <summary>
    /// The options must be read first because the phase count sizes updateFuncs; Reset runs last
    /// because it needs Size.
    /// </summary>
    public Fluid2(int width, int height)
    {
        interpolateCount = Fluids2Option.Instance.InterpolationCount; //method4
        IterationCount = Fluids2Option.Instance.IterationCount; //method4
       



        //method4
        interpolateIndex = 0;
        dt = 0.1f;
        // Only counts 1, 2 and 3 assign phase methods; the two- and three-phase sets each end with
        // PostUpdate, so one full step spans that many Update calls.
        updateFuncs = new UpdateFunctor[interpolateCount];
            //①方式例：アップデートのメソットは1種類あります。
            if (interpolateCount == 1) updateFuncs[0] = Update_1_1;
            //②方式例：アップデートのメソットは2種類あります。
            else if (interpolateCount == 2) {
            updateFuncs[0] = Update_1_2;
            updateFuncs[1] = Update_2_2;
        }
            //③方式例：アップデートのメソットは3種類あります。
            else if (interpolateCount == 3) {
            updateFuncs[0] = Update_1_3;
            updateFuncs[1] = Update_2_3;
            updateFuncs[2] = Update_3_3;
        }
        //end method4
        
            Width = width;
        Height = height;
        RowSize = Width + 2;
        Size = ((Width + 2) * (Height + 2));

        simulator = new Fluid2Simulator(Width, Height, RowSize, IterationCount);
        Reset();
    }

    public void Pause()
    {
    }

    public void Resume()
    {
    }

    /// <summary>
    /// Writes the live density directly; with several phases the change reaches readers only after
    /// a later PostUpdate and Interpolate.
    /// </summary>
    public void SetDensity(int x, int y, float value) {

        dens1[x+1 + (y+1) * RowSize] = value;
    }
    public void AddDensity(int x, int y, float value) {

        dens1[x+1 + (y+1) * RowSize] += value;
    }
    public float GetDensity(int x, int y){

        // With a single phase intmDens is never written, so dens1 is read instead.
        return (interpolateCount == 1 ? dens1 : intmDens)[x + 1 + (y + 1) * RowSize];
    }

    /// <summary>
    /// Emboss-style 3x3 filter over live density, with row y-1 weighted (0, 1, 1), row y (-1, 0, 1)
    /// and row y+1 (-1, -1, 0); the weights sum to zero, so a uniform area gives 0, and border
    /// padding keeps every neighbour inside the array.
    /// </summary>
    public float GetDensityEmboss(int x, int y)
    {
        int index =(x+1) + ((y+1) * RowSize);
        return 0.0f * dens1[index - 1 - RowSize] + 1.0f * dens1[index - RowSize] + 1.0f * dens1[index + 1 - RowSize] + -1.0f * dens1[index - 1] + 0.0f * dens1[index] + 1.0f * dens1[index + 1] + -1.0f * dens1[index - 1 + RowSize] - 1.0f * dens1[index + RowSize] + 0.0f * dens1[index + 1 + RowSize];
    }

    /// <summary>
    /// Normalized position is truncated to a cell, so x_ = 0.5 with Width 64 hits column 32, and x_
    /// = 1 lands in the right border column.
    /// </summary>
    public void SetVelocity(float x_, float y_, float xv, float yv) {
        int x = (int)(x_ * Width);
        int y = (int)(y_ * Height);

        xVel1[x+1 + (y+1) * RowSize] = xv;
        yVel1[x+1 + (y+1) * RowSize] = yv;
    }

    public void AddVelocity(float x_, float y_, float xv, float yv) {
        int x = (int)(x_ * Width);
        int y = (int)(y_ * Height);
      
        xVel1[x + 1 + (y + 1) * RowSize] += xv;
        yVel1[x + 1 + (y + 1) * RowSize] += yv;
    }

	/// <summary>
	/// Integer overload that writes the live velocity at interior grid coordinates.
	/// </summary>
	public void SetVelocity(int x, int y, float xv, float yv) {
		xVel1[x+1 + (y+1) * RowSize] = xv;
		yVel1[x+1 + (y+1) * RowSize] = yv;
	}

	public void AddVelocity(int x, int y, float vX, float vY) {
		xVel1[x + 1 + (y + 1) * RowSize] += vX;
		yVel1[x + 1 + (y + 1) * RowSize] += vY;
	}

	/// <summary>
	/// Always reads the live array, unlike GetVelocity, which returns blended values when phases
	/// are split.
	/// </summary>
	public float GetXVelocity(int x, int y){

		return xVel1 [x+1 + (y+1) * RowSize];
	}

	public float GetYVelocity(int x, int y){

		return yVel1 [x+1 + (y+1) * RowSize];
	}

    /// 障害物の取得
    public bool GetObstacle(int x, int y)
    {
        // Side pillars widen by one column in each higher band; with Width 10 and PillarOffset 1
        // the blocked columns are {0, 9}, then {0, 1, 8, 9}, then {0..2, 7..9}. These columns are
        // computed here only and are never stored in obstaclesBlock.
        if (y <= Height * Fluids2Option.Instance.PillarCorner1)
        {
            if (x < Fluids2Option.Instance.PillarOffset) return true;
            if (x > Width - 1 - Fluids2Option.Instance.PillarOffset) return true;
        }
        else if (y <= Height * Fluids2Option.Instance.PillarCorner2)
        {
            if (x < Fluids2Option.Instance.PillarOffset + 1) return true;
            if (x > Width - 1 - Fluids2Option.Instance.PillarOffset - 1) return true;
        }
        else
        {
            if (x < Fluids2Option.Instance.PillarOffset + 2) return true;
            if (x > Width - 1 - Fluids2Option.Instance.PillarOffset - 2) return true;
        }
        // Any stored classification above zero (1, 2 or 4) counts as solid.
        return obstaclesBlock[(x + 1) + (y + 1) * RowSize] > 0;
    }

    public void UpdateBoundary(){
        UpdateObstacles();
    }
    public void SetBoundaryStage(int x, int y, bool v){

        SetObstacle(x, y, v);
    }
    public bool GetBoundaryStage(int x, int y){

        return GetObstacle(x, y);
    }
    /// <summary>
    /// The base and air boundary accessors keep no state: the getters return false and
    /// SetBoundaryAir ignores its input.
    /// </summary>
    public bool GetBoundaryBase(int x, int y){

        return false;
    }

    public bool GetBoundaryAir(int x, int y){

        return false;
    }
    
    public void SetBoundaryAir(int x, int y, bool v){
    }
    
    /// <summary>
    /// 障害物の更新
    /// </summary>
    public void UpdateObstacles()
    {
        IntFromInt2 index = ((int x, int y) =>
        {
            return x + 1 + (y + 1) * RowSize;
        });
        List<IList<int>> obstaclesBound = new List<IList<int>>();
        this.obstaclesBound = obstaclesBound;
        // Covers the whole padded grid, including the border ring, and updates obstaclesBlock in
        // place, so neighbours at x-1 or y-1 have already been reclassified when a cell is tested.
        for (int x = -1; x < Width + 1; x++)
        {
            for (int y = -1; y < Height + 1; y++)
            {
                // A neighbour outside the tested range reads as 4, so edge cells see solid
                // surroundings; the lambdas re-read the array, so later tests in the same
                // iteration see this cell's new value.
                IntFromVoid obstacle_left = () => { return (x - 1 >= 0 ? obstaclesBlock[index(x - 1, y)] : 4); };
                IntFromVoid obstacle_right = () => { return (x + 1 < Width + 1 ? obstaclesBlock[index(x + 1, y)] : 4); };
                IntFromVoid obstacle_down = () => { return (y - 1 >= 0 ? obstaclesBlock[index(x, y - 1)] : 4); };
                IntFromVoid obstacle_up = () => { return (y + 1 < Height + 1 ? obstaclesBlock[index(x, y + 1)] : 4); };
                IntFromVoid obstacle_leftdown = () => { return (x - 1 >= 0 && y - 1 >= 0 ? obstaclesBlock[index(x - 1, y - 1)] : 4); };
                IntFromVoid obstacle_leftup = () => { return (x - 1 >= 0 && y + 1 < Height + 1 ? obstaclesBlock[index(x - 1, y + 1)] : 4); };
                IntFromVoid obstacle_rightdown = () => { return (x + 1 < Width + 1 && y - 1 >= 0 ? obstaclesBlock[index(x + 1, y - 1)] : 4); };
                IntFromVoid obstacle_rightup = () => { return (x + 1 < Width + 1 && y + 1 < Height + 1 ? obstaclesBlock[index(x + 1, y + 1)] : 4); };
                IntFromVoid obstacle = () => { return obstaclesBlock[index(x, y)]; };
                //★求障界面可以转角
                if (obstacle() > 0 && obstacle_left() > 0 && obstacle_right() > 0 && obstacle_down() > 0 && obstacle_up() > 0)
                {
                    // A cell fully enclosed on all eight sides becomes 4 (interior); if only its
                    // four edge neighbours are solid, it becomes 2.
                    if (obstacle_leftdown() > 0 && obstacle_rightdown() > 0 && obstacle_leftup() > 0 && obstacle_rightup() > 0)
                    {
                        //非露出界面，则设更大值
                        obstaclesBlock[index(x, y)] = 4;
                    }
                    else
                    {
                        //斜うえは
                        obstaclesBlock[index(x, y)] = 2;
                    }
                }
                //★更新障界碰撞模糊值
                if (obstacle() == 1 || obstacle() >= 4)
                {
                    // Value 1 or interior cells count only empty neighbours (value 0 or less) as
                    // open; for example, open left and up faces give 1 | 2 | 16 = 19. Cells at 0
                    // are not written and keep their earlier mask.
                    obstaclesBlock2[index(x, y)] = 1 | (obstacle_left() > 0 ? 0 : 2) | (obstacle_down() > 0 ? 0 : 4) | (obstacle_right() > 0 ? 0 : 8) | (obstacle_up() > 0 ? 0 : 16);
                }
                else if (obstacle() > 1 && obstacle() < 4)
                {
                    // Cells of value 2 treat any neighbour below 4 as open, so a face toward a 1
                    // or 2 cell still gets a bit.
                    obstaclesBlock2[index(x, y)] = 1 | (obstacle_left() >= 4 ? 0 : 2) | (obstacle_down() >= 4 ? 0 : 4) | (obstacle_right() >= 4 ? 0 : 8) | (obstacle_up() >= 4 ? 0 : 16);
                }
                //★指定形,特徴点を格納して保存
                if (obstacle() == 1 || obstacle() >= 4)
                {
                    // Face codes are pushed in the order down = 2, left = 0, right = 1, up = 3;
                    // for example, open down and right faces give [x, y, 2, 2, 1].
                    IList<int> bound = new List<int>();
                    bound.Add(x);
                    bound.Add(y);
                    bound.Add(0);
                    if (obstacle_down() <= 0) bound.Add(2);
                    if (obstacle_left() <= 0) bound.Add(0);
                    if (obstacle_right() <= 0) bound.Add(1);
                    if (obstacle_up() <= 0) bound.Add(3);
                    // Third slot becomes the number of face codes; with no open face it stays 0.
                    if (bound.Count > 3) bound[2] = bound.Count - 3;
                    obstaclesBound.Add(bound);
                }
                else if (obstacle() > 1 && obstacle() < 4)
                {
                    IList<int> bound = new List<int>();
                    bound.Add(x);
                    bound.Add(y);
                    bound.Add(0);
                    if (obstacle_down() < 4) bound.Add(2);
                    if (obstacle_left() < 4) bound.Add(0);
                    if (obstacle_right() < 4) bound.Add(1);
                    if (obstacle_up() < 4) bound.Add(3);
                    if (bound.Count > 3) bound[2] = bound.Count - 3;
                    obstaclesBound.Add(bound);
                }
            }
        }
    }

    /// <summary>
    /// The lambdas only map coordinates to a flat index and read neighbours.
    /// </summary>
    private delegate int IntFromInt2(int x, int y);
    private delegate int IntFromVoid();

    /// <summary>
    /// x,y 座標に障害物設置/解除する
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <param name="value"></param>
    public void SetObstacle(int x, int y, bool value)
    {
        // Only raises a cell to 1 and leaves higher classifications intact; a false value changes
        // nothing, and the solver sees the change only after UpdateObstacles.
        if (value)
        {
            IntFromInt2 index =((int x_, int y_) =>
            {
                return x_ + 1 + (y_ + 1) * RowSize;
            });
            if (obstaclesBlock[index(x, y)] < 1) obstaclesBlock[index(x, y)] = 1;
        }
    }
    /// <summary>
    /// Normalized lookup with bilinear sampling; it reads live density for a single phase and the
    /// blended field otherwise.
    /// </summary>
    public float GetDensity(float x_, float y_)
	{
		float x = x_ * Width;
		float y = y_ * Height;

        if (interpolateCount == 1) return Bilerp(dens1, x, y);
		else return Bilerp(intmDens, x, y);
	}

    /// <summary>
    /// Same sampling as GetDensity, applied to each velocity component.
    /// </summary>
    public Vector2 GetVelocity(float x_, float y_)
    {
        float x= x_ * Width;
        float y= y_ * Height;
        float vx, vy;

		if (interpolateCount == 1) {
			vx = Bilerp(xVel1, x, y);
			vy = Bilerp(yVel1, x, y);
			return new Vector2 (vx, vy);
		} else {
			vx = Bilerp (intmXVel, x, y);
			vy = Bilerp (intmYVel, x, y);
			return new Vector2 (vx, vy);
		}
    }

	/// <summary>
	/// Cell lookup that reads the blended field whenever phases are split, so values lag the live
	/// arrays by up to one step.
	/// </summary>
	public Vector2 GetVelocity(int x, int y){

		float vx, vy;
		if (interpolateCount == 1) {
			vx = xVel1[(x + 1) + (y + 1) * RowSize];
			vy = yVel1[(x + 1) + (y + 1) * RowSize];
			return new Vector2 (vx, vy);
		} else {
			vx = intmXVel[(x + 1) + (y + 1) * RowSize];
			vy = intmYVel[(x + 1) + (y + 1) * RowSize];
			return new Vector2 (vx, vy);
		}
	}
    /// <summary>
    /// Has no effect with a single phase because readers then use the live arrays.
    /// </summary>
    public void Interpolate(float deltaTime) {
		if (interpolateCount == 1)
			return;
		// fixedDeltaTime cancels out, giving interpolateIndex / interpolateCount; with 3 phases
		// alpha is 0, 1/3 or 2/3, and the floor keeps it below 1.
		float alpha = interpolateIndex * Time.fixedDeltaTime / (interpolateCount * Time.fixedDeltaTime);
        alpha = alpha - Mathf.Floor(alpha);
		// Blends the step before last (prev) toward the last finished step (next) for velocity and
		// density.
		for (int i = 0; i < Size; ++i) {
			intmXVel [i] = prevXVel [i] * (1.0f - alpha) + nextXVel [i] * alpha;
			intmYVel [i] = prevYVel [i] * (1.0f - alpha) + nextYVel [i] * alpha;
			intmDens [i] = prevDens [i] * (1.0f - alpha) + nextDens [i] * alpha;
		}
	}

	/// <summary>
	/// 更新処理(速度)
	/// </summary>
	public void Update_1_3()
	{
		// Phase one of three: the scratch arrays are cleared and then swapped in as xVel1/yVel1,
		// so diffusion gets a zeroed array alongside the old velocity.
		ZeroField(xVel2);
		ZeroField(yVel2);
		ZeroField(dens2);

		// 拡散処理
		Swap(ref xVel1, ref xVel2);
		Swap(ref yVel1, ref yVel2);
		simulator.Diffuse2(xVel1, xVel2, yVel1, yVel2, obstaclesBlock2);

		simulator.Project(xVel1, yVel1, xVel2, yVel2, obstaclesBlock2);
	}

	public void Update_2_3(){
		// The second swap restores the pairing from before phase one, so after phase two xVel1
		// refers to the same array as at the start of the cycle.
		Swap(ref xVel1, ref xVel2);
		Swap(ref yVel1, ref yVel2);

		simulator.Advect(1, xVel1, xVel2, xVel2, yVel2, dt, obstaclesBlock2);
		simulator.Advect(2, yVel1, yVel2, xVel2, yVel2, dt, obstaclesBlock2);

		simulator.Project(xVel1, yVel1, xVel2, yVel2, obstaclesBlock2);
	}
	
	/// <summary>
	/// Density is diffused and advected with the velocity left by phase two, then all live fields
	/// are faded and the step is published.
	/// </summary>
	public void Update_3_3(){
		// Density
		simulator.Diffuse(0, dens2, dens1, obstaclesBlock2);
		simulator.Advect(0, dens1, dens2, xVel1, yVel1, dt, obstaclesBlock2);

		// Fade density
		MultiplyField(dens1, (1.0f - Fluids2Option.Instance.DensityAttenuation));
		// Fade x-velocity
		MultiplyField(xVel1, (1.0f - Fluids2Option.Instance.VelocityAttenuation));
		// Fade y-velocity
		MultiplyField(yVel1, (1.0f - Fluids2Option.Instance.VelocityAttenuation));

		PostUpdate ();
	}

	// ① 
	public void Update_1_2(){
        // Phase one of two clears the scratch fields; ProcessVelocity1 swaps only its local
        // references, so the fields keep their arrays.
        ZeroField(xVel2);
        ZeroField(yVel2);
        ZeroField(dens2);

		ProcessVelocity1 (xVel1, yVel1, xVel2, yVel2, dt);
	}
	
	public void Update_2_2(){
		// Phase two runs the final projection that ProcessVelocity1 leaves out, followed by
		// density, fading and publishing.
		ProcessVelocity2 (xVel1, yVel1, xVel2, yVel2, dt);
		ProcessDensity (dens1, dens2, xVel1, yVel1, dt);

		ProcessAttenuation ();
		PostUpdate ();
	}

	public void PostUpdate(){
		// Rotating references first keeps two snapshots without allocating: prev gets the old next
		// array, and the live values are then copied over it.
		float[] temp = prevDens;
		prevDens = nextDens;
		nextDens = temp;
		temp = prevXVel;
		prevXVel = nextXVel;
		nextXVel = temp;
		temp = prevYVel;
		prevYVel = nextYVel;
		nextYVel = temp;

		CopyField (nextDens, dens1);
		CopyField (nextXVel, xVel1);
		CopyField (nextYVel, yVel1);
	}

	/// <summary>
	/// Update methode1
	/// </summary>
	public void Update_1_1()
	{
		// Single-phase step; the argument is ignored because the steps use dt.
		Update_OLD (0.1f);
	}

    /// <summary>
    /// Scales every cell, border included, by 1 minus the option rate; for example, a rate of 0.01
    /// leaves 99% per step.
    /// </summary>
    public void ProcessAttenuation()
    {
        // Fade density
        MultiplyField(dens1, (1.0f - Fluids2Option.Instance.DensityAttenuation));
        // Fade x-velocity
        MultiplyField(xVel1, (1.0f - Fluids2Option.Instance.VelocityAttenuation));
        // Fade y-velocity
        MultiplyField(yVel1, (1.0f - Fluids2Option.Instance.VelocityAttenuation));
    }

    public void Update_OLD(float deltaTime)
    {

        ZeroField(xVel2);
        ZeroField(yVel2);
        ZeroField(dens2);

        // Full velocity step, then density moved by the new velocity, then fading.
        ProcessVelocity(xVel1, yVel1, xVel2, yVel2, dt);
        ProcessDensity(dens1, dens2, xVel1, yVel1, dt);
        ProcessAttenuation();
    }

    /// <summary>
    /// 流体 Update
    /// </summary>
    /// <param name="deltaTime">Delta time.</param>
    public void Update(float deltaTime)
    {
        // Runs one phase per call; with 3 phases, three calls complete one step.
        updateFuncs[interpolateIndex]();
        interpolateIndex = (interpolateIndex + 1) % interpolateCount;
    }

	/// <summary>
	/// タッチ
	/// </summary>
	/// <param name="pos">Point.</param>
	public void Pump2(Vector2 pos, float power_, float scale)
	{
		// Only acts at the start of a cycle, when the live velocity arrays are in their original
		// pairing; zero or negative power is ignored, and the position is truncated to a cell.
		if (interpolateIndex != 0) return;
        if (power_ <= 0) return;
        float x = pos.x * Width;
        float y = pos.y * Height;

		simulator.Pump ((int)x, (int)y, power_, xVel1, yVel1, dens1);
    }
    /// <summary>
    /// 初期化
    /// </summary>

    public void Reset()
    {
        // Fresh arrays drop all fluid state and all obstacles; obstaclesBlock2 stays zero until
        // UpdateObstacles runs.
        dens1 = new float[Size];
        dens2 = new float[Size];

        xVel1 = new float[Size];
        xVel2 = new float[Size];
        yVel1 = new float[Size];
        yVel2 = new float[Size];

        //methode4
        prevXVel = new float[Size];
        prevYVel = new float[Size];
        prevDens = new float[Size];
        nextXVel = new float[Size];
        nextYVel = new float[Size];
        nextDens = new float[Size];
        intmXVel = new float[Size];
        intmYVel = new float[Size];
        intmDens = new float[Size];


        obstaclesBlock = new int[Size];
        obstaclesBlock2 = new int[Size];

        for (int i = 0; i < Size; i++)
        {
            dens2[i] = xVel2[i] = yVel2[i] = dens1[i] = xVel1[i] = yVel1[i] = 0.0f;
            prevXVel[i] = prevYVel[i] = prevDens[i] = nextXVel[i] = nextYVel[i] = nextDens[i] = intmXVel[i] = intmYVel[i] = intmDens[i] = 0.0f;
            obstaclesBlock[i] = 0;
            obstaclesBlock2[i] = 0;
        }
    }

	#region Process

	/// <summary>
	/// 
	/// </summary>
	/// <param name="x">(拡散処理向け)更新後の密度/速度情報を格納する領域</param>
	/// <param name="x0">(拡散処理向け)前回の密度/速度情報が格納されている領域</param>
	/// <param name="u">(移流処理向け)速度場の水平成分</param>
	/// <param name="v">(移流処理向け)速度場の垂直成分</param>
	/// <param name="dt">(移流処理向け)前回の処理からの経過時間</param>
	private void ProcessDensity(float[] x, float[] x0, float[] u, float[] v, float dt){
		// 密度の拡散処理
		simulator.Diffuse(0, x0, x, obstaclesBlock2);

		// 密度の移流処理
		simulator.Advect(0, x, x0, u, v, dt, obstaclesBlock2);
	}

	/// <summary>
	/// 
	/// </summary>
	/// <param name="u">(拡散処理/移流処理向け)速度場の水平成分が格納された配列</param>
	/// <param name="v">(拡散処理/移流処理向け)速度場の垂直成分が格納された配列</param>
	/// <param name="u0">(拡散処理/移流処理向け)前回(1ループ前)処理時点での速度場の水平成分が格納された配列</param>
	/// <param name="v0">(拡散処理/移流処理向け)前回(1ループ前)処理時点での速度場の垂直成分が格納された配列</param>
	/// <param name="dt">(移流処理向け)前回の処理からの経過時間</param>
	private void ProcessVelocity(float[] u, float[] v, float[] u0, float[] v0, float dt){
		// 速度場の拡散

        Swap(ref u, ref u0);
        // Swapping the parameter references leaves the caller's fields unchanged; diffusion gets
        // the cleared scratch array first.
        Swap(ref v, ref v0);

        simulator.Diffuse2(u, u0, v, v0, obstaclesBlock2);
        
        simulator.Project(u, v, u0, v0, obstaclesBlock2);

		// 速度場の移流
        Swap(ref u, ref u0);
        // Swapping back makes u and v the caller's live arrays again, so advection and the final
        // projection use them first.
        Swap(ref v, ref v0);

        simulator.Advect(1, u, u0, u0, v0, dt, obstaclesBlock2);
        simulator.Advect(2, v, v0, u0, v0, dt, obstaclesBlock2);
        simulator.Project(u, v, u0, v0, obstaclesBlock2);
    }

	/// <summary>
	/// Same as ProcessVelocity without the final projection, which ProcessVelocity2 supplies in the
	/// next phase.
	/// </summary>
	private void ProcessVelocity1(float[] u, float[] v, float[] u0, float[] v0, float dt){
		// 速度場の拡散
		
		Swap(ref u, ref u0);
		Swap(ref v, ref v0);
		
		simulator.Diffuse2(u, u0, v, v0, obstaclesBlock2);
		
		simulator.Project(u, v, u0, v0, obstaclesBlock2);
		
		// 速度場の移流
		Swap(ref u, ref u0);
		Swap(ref v, ref v0);
		
		simulator.Advect(1, u, u0, u0, v0, dt, obstaclesBlock2);
		simulator.Advect(2, v, v0, u0, v0, dt, obstaclesBlock2);
	}

	private void ProcessVelocity2(float[] u, float[] v, float[] u0, float[] v0, float dt){

		simulator.Project(u, v, u0, v0, obstaclesBlock2);
	}

	#endregion

	#region OldDebug

	/// <summary>
	/// 境界線をランダム生成(デバック用)
	/// </summary>
	private void SetBorderObstacle()
    {
        // Each visited cell is made solid when NextDouble exceeds 0.1, so about nine in ten become
        // obstacles.
        System.Random rand = new System.Random();
        for (int y = 1; y <= Height; y++)
        {
            // Writes Width entries per padded row 1..Height, starting two entries past the row
            // start, because of the two increments before the first write.
            int row = y * RowSize;
            row++;
            for (int x = 1; x <= Width; x++)
            {
                if (rand.NextDouble() > 0.1)
                {
                    obstaclesBlock[++row] = 1;
                }
                else
                {
                    obstaclesBlock[++row] = 0;
                }
            }
        }
        UpdateObstacles();
    }
    private float Bilerp(float[] source, float posX, float posY)
    {
        // Clamping keeps i + 1 and j + 1 inside the interior; for example, posX 2.25 and posY 3.5
        // give weights 0.375, 0.125, 0.375 and 0.125.
        posX = Mathf.Clamp(posX, 0, Width - 1.0005f);
        posY = Mathf.Clamp(posY, 0, Height - 1.0005f);
        int i = (int)posX;
        int j = (int)posY;
        float x = posX - i;
        float y = posY - j;

        // Here the bottom corners are row j + 1.
        int index = ((i + 1) + ((j + 1) * RowSize));

        float topleft = source[index];
        float topright = source[index + 1];
        float bottomright = source[index + 1 + RowSize];
        float bottomleft = source[index + RowSize];

        float xtop = topleft * (1.0f - x) * (1.0f - y) + topright * (x) * (1.0f - y);
        float xbottom = bottomleft * (1.0f - x) * (y) + bottomright * x * y;

        return xtop + xbottom;
    }
    #endregion

    private void ZeroField(float[] field){
        Array.Clear(field, 0, field.Length);
    }

    /// <summary>
    /// Accumulates scale times source into dest over all Size entries.
    /// </summary>
    private void MultiplyAddField(float[] dest, float[] source, float scale)
	{
		for (int i = 0; i < Size; ++i)
		{
			dest[i] += (scale * source[i]);
		}
	}

	private void CopyField(float[] dest, float[] source){
        Array.Copy(source, dest, source.Length);
    }

    /// <summary>
    /// Exchanges references, not contents; with ref arguments to fields this changes which array
    /// each field names.
    /// </summary>
    private static void Swap(ref float[] p0, ref float[] p1)
    {
        float[] tmp = p0; p0 = p1; p1 = tmp;
    }

	private void MultiplyField(float[] field, float scale)
	{
		for (int i = 0; i < Size; ++i)
		{
			field[i] *= scale;
		}
	}

    private delegate void UpdateFunctor();
}
