/*
 * Each LastUpdate pass, while the camera object is active, refreshes debug meshes that draw the
 * WaterTank fluid grid (density, velocity arrows, background distortion and per-ball force
 * arrows). It also smooths the device gyro rate into UV offsets and pushes gyro and pump state
 * into six material instances through UCHook. OnRegistered must run first: it caches the model,
 * builds the debug meshes and their shared colour/UV/vertex arrays, and takes the materials that
 * the render steps write to. Each Render step returns early when its mesh object is inactive, and
 * the function-key handlers toggle those objects. GuiX wraps GUILayout begin/end pairs around a
 * callback.
 */
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;
using Melvezo;

public class WaterTossRenderer : Melvezo.Module
{
    #region Rendering Va

    /// <summary>
    /// Clamp limits for both smoothed UV offsets: at most 0.09 horizontally and 0.12 vertically in
    /// either direction.
    /// </summary>
    private const float UV_X_MIN = -0.09f;
    private const float UV_X_MAX = 0.09f;
    private const float UV_Y_MIN = -0.12f;
    private const float UV_Y_MAX = 0.12f;
    /// <summary>
    /// Weight of the newest gyro sample in the running average; the previous offset keeps 0.9.
    /// </summary>
    private const float BLEND_RATE = 0.1f;

    [SceneObject("3DRoot/Main Camera")]
    private GameObject cameraObj;
    [SceneObject("3DRoot/BackgroundPlane")]
    private MeshFilter backgroundMesh;
    [SceneObject("3DRoot/FluidMesh")]
    private MeshFilter fluidMesh;
    [SceneObject("3DRoot/FluidRippleMesh")]
    private MeshFilter fluidRippleMesh;
    [SceneObject("3DRoot/FluidVelocityMesh")]
    private MeshFilter fluidVelocityMesh;
    [SceneObject("3DRoot/FluidBoundaryMesh")]
    private MeshFilter fluidBoundaryMesh;
    [SceneObject("3DRoot/FluidBackgroundMesh")]
    private MeshFilter fluidBackgroundMesh;
    [SceneObject("3DRoot/ObjectVelocityMesh")]
    private MeshFilter objectVelocityMesh;

    [SceneObject("3DRoot/BackgroundPlane")]
    private MeshRenderer backgroundRenderer;
    [SceneObject("Machine/GlassHalfFront")]
    private MeshRenderer glassFrontRenderer;
    [SceneObject("ParticleBasis/AirBlobParticles")]
    private ParticleSystem airBlobPs;
    [SceneObject("3DRoot/WaterSurface")]
    private MeshRenderer waterRenderer;
    [SceneObject("3DRoot/WaterUnderSurface")]
    private MeshRenderer waterRenderer2;
    [SceneObject("3DRoot/StageBase001/FrameBottom")]
    private MeshRenderer stageBase01Renderer;

    /// <summary>
    /// Gyro and WaterTank come from the model in OnRegistered; every render step and
    /// SetGyroConstant reads them.
    /// </summary>
    private Gyro gyro;
    private WaterTank waterTank;
    /// <summary>
    /// Width divided by height, captured once at registration and passed to each material in
    /// SetGyroConstant; e.g. 1920x1080 gives about 1.78.
    /// </summary>
    private float screenRatio;
    private bool pumpActive;

    /// <summary>
    /// These arrays are created once by the Create methods and rewritten in place by the Render
    /// methods, then assigned back to their meshes each frame.
    /// </summary>
    private Color32[] densityColors;
    private Color32[] rippleColors;
    private Vector3[] fluidVelocityVertices;
    private Vector3[] objectVelocityVertices;

    private Vector2[] backgroundUvs;
    private Color32[] backgroundColors;

    private Material backgroundMaterial;
    private Material glassFrontMaterial;
    private Material airBlobMaterial;
    private Material waterMaterial;
    private Material waterMaterial2;
    private Material stageBase01Material;

    /// <summary>
    /// Smoothed offsets kept between frames; only x and y are written, z and w stay zero.
    /// </summary>
    private Vector4 backgroundUVOffset;
    private Vector4 glassUVOffset;

    #endregion Rendering Va

    #region Message Handler

    /// <summary>
    /// All per-frame work is done in LastUpdate.
    /// </summary>
    public override void Update()
    {

    }

    public override void LastUpdate()
    {
        // When the camera object is inactive, neither the meshes nor the material gyro values are
        // updated for that frame.
        if (!cameraObj.activeSelf)
            return;
        RenderDensity();
        RenderFluidVelocity();
        RenderObjectVelocity();
        RenderBackground();
        RenderGyroEffect();
        TransferGyroConstant();
    }

    public override void OnRegistered()
    {
        gyro = WaterToss.Model.Gyro;
        waterTank = WaterToss.Model.WaterTank;
        // Cast to float first so the division is not an integer division that would drop the
        // fraction.
        screenRatio = (float)Screen.width / Screen.height;

        // Debug meshes are built only in the editor or when config enables FluidMesh; without them
        // the F1, F2, F3 and F5 toggles do nothing.
        if (Application.isEditor || GameSystem.Config.Contain("FluidMesh") && GameSystem.Config.GetBool("FluidMesh"))
        {
            CreateDensityMesh();
            CreateRippleMesh();
            CreateFluidVelocityMesh();
            CreateObjectVelocityMesh();
            CreateBackgroundMesh();
        }

        // Renderer.material gives each renderer its own material instance, so the SetVector calls
        // later change only these renderers.
        backgroundMaterial = backgroundRenderer.material;
        glassFrontMaterial = glassFrontRenderer.material;
        airBlobMaterial = airBlobPs.GetComponent<Renderer>().material;
        waterMaterial = waterRenderer.material;
        waterMaterial2 = waterRenderer2.material;
        stageBase01Material = stageBase01Renderer.material;

        glassFrontRenderer.gameObject.SetActive(true);
    }

    [Handler(KeyCode.F1)]
    void Handler_F1(InputModule.KeyDowned msg)
    {
        // densityColors is null when the debug meshes were not built, so the toggle is refused
        // instead of showing an empty mesh.
        if (!GameSystem.Config.GetBool("DebugMenu") || densityColors == null)
            return;

        var target = fluidMesh.gameObject;
        target.SetActive(!target.activeSelf);
    }

    [Handler(KeyCode.F2)]
    void Handler_F2(InputModule.KeyDowned msg)
    {
        if (!GameSystem.Config.GetBool("DebugMenu") || fluidVelocityVertices == null)
            return;

        var target = fluidVelocityMesh.gameObject;
        target.SetActive(!target.activeSelf);
    }

    [Handler(KeyCode.F3)]
    void Handler_F3(InputModule.KeyDowned msg)
    {
        // backgroundUvs is only allocated by CreateBackgroundMesh, so it marks whether that mesh
        // exists.
        if (!GameSystem.Config.GetBool("DebugMenu") || backgroundUvs == null)
            return;

        var target = fluidBackgroundMesh.gameObject;
        target.SetActive(!target.activeSelf);
    }

    [Handler(KeyCode.F4)]
    void Handler_F4(InputModule.KeyDowned msg)
    {
        // Unlike F1, F2, F3 and F5, this toggle does not check whether the mesh was built.
        if (!GameSystem.Config.GetBool("DebugMenu"))
            return;

        var target = fluidRippleMesh.gameObject;
        target.SetActive(!target.activeSelf);
    }

    [Handler(KeyCode.F5)]
    void Handler_F5(InputModule.KeyDowned msg)
    {
        if (!GameSystem.Config.GetBool("DebugMenu") || objectVelocityVertices == null)
            return;

        var target = objectVelocityMesh.gameObject;
        target.SetActive(!target.activeSelf);
    }

    [Handler(KeyCode.F6)]
    void Handler_F6(InputModule.KeyDowned msg)
    {
        if (!GameSystem.Config.GetBool("DebugMenu"))
            return;

        var target = fluidBoundaryMesh.gameObject;
        target.SetActive(!target.activeSelf);

        // The boundary mesh is rebuilt each time it is shown, so it is current even if boundaries
        // changed while it was hidden.
        if (target.activeSelf)
            CreateBoundaryMesh();
    }

    [Handler]
    private void Handler_WaterTossController_BoundaryChanged(WaterTank.BoundaryChanged msg)
    {
        // A hidden boundary mesh is not rebuilt here; F6 rebuilds it when it is shown again.
        if (fluidBoundaryMesh.gameObject.activeSelf)
            CreateBoundaryMesh();
    }

    [Handler]
    private void Handler_PumpButton_Pushing(PumpButton.Pushing msg)
    {
        // pumpActive stays true from Pushing until Released and is sent to every material in
        // SetGyroConstant.
        pumpActive = true;
    }

    [Handler]
    private void Handler_PumpButton_Released(PumpButton.Released msg)
    {
        pumpActive = false;
    }

    public void SetupStage(WaterToss.GameData.City city)
    {
        // The water level must be set first, because InitSurfDist is read right after it.
        UCHook.SetWaterLevel(city.WaterLevel);
        // The surface renderer is on below 1.6 and the under-surface renderer above -1.6, so for a
        // distance in between, e.g. 0, both are drawn.
        waterRenderer.enabled = UCHook.InitSurfDist < 1.6f;
        waterRenderer2.enabled = -1.6f < UCHook.InitSurfDist;
    }

    public void Dev_ToggleFluid()
    {
        // Unlike Handler_F1, this does not check the DebugMenu setting or whether the mesh was
        // built.
        var target = fluidMesh.gameObject;
        target.SetActive(!target.activeSelf);
    }

    public void Dev_ToggleFluidVelocity()
    {
        var target = fluidVelocityMesh.gameObject;
        target.SetActive(!target.activeSelf);
    }

    #endregion Message Handler

    #region Density과 Ripple
    /// <summary>
    /// Builds a width x height vertex grid over the tank, one vertex per fluid cell, whose vertex
    /// colours RenderDensity fills every frame.
    /// </summary>
    private void CreateDensityMesh()
    {
        var fluid = waterTank.Fluid;
        var width = fluid.Width;
        var height = fluid.Height;
        var vertexCount = width * height;

        Vector3[] positions = new Vector3[vertexCount];
        Vector2[] uvs = new Vector2[vertexCount];
        int[] triangles = new int[6 * vertexCount];

        densityColors = new Color32[vertexCount];

        for (int i = 0; i < height; ++i)
        {
            for (int j = 0; j < width; ++j)
            {
                // Spacing uses (width - 1) so the last column lands on TANK_WIDTH; e.g. width 5
                // puts vertices at 0, 1/4, 2/4, 3/4 and 4/4 of the width.
                float x = j * WaterTank.TANK_WIDTH / (width - 1);
                // Rows run downward, so y is zero or negative and row height-1 sits at
                // -TANK_HEIGHT.
                float y = -i * WaterTank.TANK_HEIGHT / (height - 1);
                positions[i * width + j] = new Vector3(x, y, 0);
                // V is flipped so row 0, the top of the tank, samples v = 1.
                uvs[i * width + j] = new Vector2((float)j / (width - 1), 1f - ((float)i / (height - 1)));
            }
        }

        // Each interior vertex starts one quad of two triangles (cur, right, lower-right) and
        // (cur, lower-right, below); slots for the last row and column stay 0 and form zero-area
        // triangles on vertex 0.
        for (int i = 0; i < height - 1; ++i)
        {
            for (int j = 0; j < width - 1; ++j)
            {
                int cur = i * width + j;
                int idx = 6 * cur;
                triangles[idx] = cur;
                triangles[idx + 1] = cur + 1;
                triangles[idx + 2] = cur + width + 1;
                triangles[idx + 3] = cur;
                triangles[idx + 4] = cur + width + 1;
                triangles[idx + 5] = cur + width;
            }
        }

        for (int i = 0; i < densityColors.Length; ++i)
        {
            densityColors[i] = Color32Ex.FromInt(0, 0, 0);
        }

        Mesh mesh = new Mesh();
        mesh.MarkDynamic();
        mesh.vertices = positions;
        mesh.uv = uvs;
        mesh.SetIndices(triangles, MeshTopology.Triangles, 0);
        mesh.colors32 = densityColors;
        fluidMesh.mesh = mesh;
    }

    private void RenderDensity()
    {
        if (!fluidMesh.gameObject.activeSelf)
            return;

        var fluid = waterTank.Fluid;
        int width = fluid.Width;
        int height = fluid.Height;

        for(int i=0;i<height;++i)
        {
            for(int j=0;j<width;++j)
            {
                var density = fluid.GetDensity(j, i);
                // Density is mapped onto 0..255 against Density_Full; e.g. half of Density_Full
                // gives 127, and anything above full clamps to 255.
                int b = (int)(density * 255 / TempVariable.S2.Density_Full);
                b = Mathf.Clamp(b, 0, 255);

                var velo = fluid.GetVelocity(j, i);
                // Velocity is centred on 128: +Velocity_Full maps to 256 (clamped to 255), zero to
                // 128, -Velocity_Full to 0, half of Velocity_Full to 192.
                velo.x = velo.x / TempVariable.S2.Velocity_Full * 128 + 128;
                velo.y = velo.y / TempVariable.S2.Velocity_Full * 128 + 128;
                velo.x = Mathf.Clamp(velo.x, 0, 255);
                velo.y = Mathf.Clamp(velo.y, 0, 255);

                // Red and green hold the velocity, blue is fixed at 255 and alpha holds the
                // density.
                densityColors[i * width + j] = Color32Ex.FromInt((int)velo.x, (int)velo.y, 255, b);
            }
        }

        // The array must be assigned back for the mesh to pick up the edited colours.
        fluidMesh.mesh.colors32 = densityColors;
    }

    /// <summary>
    /// Same grid layout as CreateDensityMesh but without UVs; its colours stay black as set here.
    /// </summary>
    private void CreateRippleMesh()
    {
        var fluid = waterTank.Fluid;
        var width = fluid.Width;
        var height = fluid.Height;
        var vertexCount = width * height;

        Vector3[] positions = new Vector3[vertexCount];
        int[] triangles = new int[6 * vertexCount];

        rippleColors = new Color32[vertexCount];

        for (int i = 0; i < height; ++i)
        {
            for (int j = 0; j < width; ++j)
            {
                float x = j * WaterTank.TANK_WIDTH / (width - 1);
                float y = -i * WaterTank.TANK_HEIGHT / (height - 1);
                positions[i * width + j] = new Vector3(x, y, 0);
            }
        }

        for (int i = 0; i < height - 1; ++i)
        {
            for (int j = 0; j < width - 1; ++j)
            {
                int cur = i * width + j;
                int idx = 6 * cur;
                triangles[idx] = cur;
                triangles[idx + 1] = cur + 1;
                triangles[idx + 2] = cur + width + 1;
                triangles[idx + 3] = cur;
                triangles[idx + 4] = cur + width + 1;
                triangles[idx + 5] = cur + width;
            }
        }

        for (int i = 0; i < rippleColors.Length; ++i)
        {
            rippleColors[i] = Color32Ex.FromInt(0, 0, 0);
        }

        Mesh mesh = new Mesh();
        mesh.MarkDynamic();
        mesh.vertices = positions;
        mesh.SetIndices(triangles, MeshTopology.Triangles, 0);
        mesh.colors32 = rippleColors;
        fluidRippleMesh.mesh = mesh;
    }

    #endregion Density과 Ripple

    #region Velocity
    /// <summary>
    /// Builds one triangle per fluid cell, with three vertices of its own each, so
    /// RenderFluidVelocity can move each arrow independently.
    /// </summary>
    private void CreateFluidVelocityMesh()
    {
        var fluid = waterTank.Fluid;
        var width = fluid.Width;
        var height = fluid.Height;
        var vertexCount = width * height;

        fluidVelocityVertices = new Vector3[vertexCount * 3];
        int[] triangles = new int[vertexCount * 3];
        Color32[] colors = new Color32[vertexCount * 3];
        Vector2[] uvs = new Vector2[vertexCount * 3];

        // 일단 초기화
        for (int i = 0; i < height; ++i)
        {
            for (int j = 0; j < width; ++j)
            {
                // Arrows sit at cell centres, so spacing is TANK_WIDTH / width with a half-cell
                // offset, unlike the (width - 1) spacing of the grid meshes.
                float x = (j + 0.5f) * WaterTank.TANK_WIDTH / width;
                float y = (-i - 0.5f) * WaterTank.TANK_HEIGHT / height;
                var idx = 3 * (i * width + j);
                fluidVelocityVertices[idx] = new Vector3(x, y, 0);
                fluidVelocityVertices[idx + 1] = new Vector3(x, y, 0);
                fluidVelocityVertices[idx + 2] = new Vector3(x, y, 0);
            }
        }

        for (int i = 0; i < height; ++i)
        {
            for (int j = 0; j < width; ++j)
            {
                var curId = 3 * (i * width + j);
                var idx = 3 * (i * width + j);

                triangles[idx] = curId;
                triangles[idx + 1] = curId + 1;
                triangles[idx + 2] = curId + 2;
            }
        }

        // Base corners are red and the tip is green, so each arrow fades from red to green toward
        // the direction of flow.
        for (int i = 0; i < colors.Length; i += 3)
        {
            colors[i] = Color32Ex.FromInt(255, 64, 64);
            colors[i + 1] = Color32Ex.FromInt(128, 255, 128);
            colors[i + 2] = Color32Ex.FromInt(255, 64, 64);
        }

        Mesh mesh = new Mesh();
        mesh.MarkDynamic();
        mesh.vertices = fluidVelocityVertices;
        mesh.SetIndices(triangles, MeshTopology.Triangles, 0);
        mesh.colors32 = colors;
        mesh.uv = uvs;
        fluidVelocityMesh.mesh = mesh;
    }

    /// <summary>
    /// Reshapes each cell's triangle into an arrow whose tip is the cell centre plus the scaled
    /// velocity.
    /// </summary>
    private void RenderFluidVelocity()
    {
        if (!fluidVelocityMesh.gameObject.activeSelf)
            return;

        var fluid = waterTank.Fluid;
        var width = fluid.Width;
        var height = fluid.Height;

        var velScale = TempVariable.S2.VelocityField_Scale;

        for (int i = 0; i < height; ++i)
        {
            for (int j = 0; j < width; ++j)
            {
                float x = (j + 0.5f) * WaterTank.TANK_WIDTH / width;
                float y = (-i - 0.5f) * WaterTank.TANK_HEIGHT / height;

                // Sampled with fractional coordinates (column / width, row / height) rather than
                // the integer indices used by RenderDensity.
                var velo = fluid.GetVelocity(1f * j / width, 1f * i / height) * 1f;
                // Velocity is scaled into world units per cell times VelocityField_Scale; y is
                // negated because rows run downward in world space.
                velo.x = velo.x * (WaterTank.TANK_WIDTH / width * velScale);
                velo.y = velo.y * (-WaterTank.TANK_HEIGHT / height * velScale);
                // Tip offsets are clamped to 5 world units on each axis.
                velo.x = Mathf.Clamp(velo.x, -5f, 5f);
                velo.y = Mathf.Clamp(velo.y, -5f, 5f);

                var np = velo.Perpendicular();
                // np is not normalized, so the arrow base width follows the length returned by
                // Perpendicular, times 0.3 of a cell width.
                var bias = WaterTank.TANK_WIDTH / width * 0.3f;

                var source = new Vector2(x, y);
                var srcBias = source - np * bias;
                var dstBias = source + np * bias;
                var idx = 3 * (i * width + j);
                fluidVelocityVertices[idx] = srcBias;
                fluidVelocityVertices[idx + 1] = new Vector3(x + velo.x, y + velo.y, 0);
                fluidVelocityVertices[idx + 2] = dstBias;
            }
        }
        fluidVelocityMesh.mesh.vertices = fluidVelocityVertices;
    }

    #endregion Velocity

    #region Boundary Mesh

    /// <summary>
    /// Gives every cell its own four-vertex quad, so each cell shows a flat colour instead of
    /// blending with its neighbours.
    /// </summary>
    private void CreateBoundaryMesh()
    {
        var fluid = waterTank.Fluid;
        var width = fluid.Width;
        var height = fluid.Height;
        var vertexCount = width * height;

        Vector3[] positions = new Vector3[4 * vertexCount];
        int[] triangles = new int[6 * vertexCount];
        Color32[] colors = new Color32[4 * vertexCount];

        // Cell size uses width and height, not width - 1, so the quads tile the tank exactly with
        // no gaps.
        var xx = WaterTank.TANK_WIDTH / width;
        var yy = WaterTank.TANK_HEIGHT / height;
        for (int i = 0; i < height; ++i)
        {
            for (int j = 0; j < width; ++j)
            {
                float x = j * xx;
                float y = -i * yy;

                var curId = i * width + j;
                var idx = 4 * curId;
                var idx2 = 6 * curId;
                // Corners are ordered top-left, top-right, bottom-left, bottom-right; the two
                // triangles are (0,1,3) and (0,3,2).
                triangles[idx2] = idx;
                triangles[idx2 + 1] = idx + 1;
                triangles[idx2 + 2] = idx + 3;
                triangles[idx2 + 3] = idx;
                triangles[idx2 + 4] = idx + 3;
                triangles[idx2 + 5] = idx + 2;
                positions[idx] = new Vector3(x, y, 0);
                positions[idx + 1] = new Vector3(x + xx, y, 0);
                positions[idx + 2] = new Vector3(x, y - yy, 0);
                positions[idx + 3] = new Vector3(x + xx, y - yy, 0);
                var colR = 0;
                var colG = 0;
                var colB = 0;
                // Each boundary flag switches one channel, so flags combine: a cell that is both
                // base and stage shows yellow; alpha is always 128.
                if (fluid.GetBoundaryBase(j, i)) colG = 255;
                if (fluid.GetBoundaryStage(j, i)) colR = 255;
                if (fluid.GetBoundaryAir(j, i)) colB = 255;
                colors[idx] = Color32Ex.FromInt(colR, colG, colB, 128);
                colors[idx + 1] = Color32Ex.FromInt(colR, colG, colB, 128);
                colors[idx + 2] = Color32Ex.FromInt(colR, colG, colB, 128);
                colors[idx + 3] = Color32Ex.FromInt(colR, colG, colB, 128);
            }
        }

        Mesh mesh = new Mesh();
        mesh.MarkDynamic();
        mesh.vertices = positions;
        mesh.SetIndices(triangles, MeshTopology.Triangles, 0);
        mesh.colors32 = colors;
        fluidBoundaryMesh.mesh = mesh;
    }
    
    #endregion Boundary Mesh

    #region Object Velocity

    /// <summary>
    /// Fixed capacity of 1000 arrows; each ball token uses one triangle, and RenderObjectVelocity
    /// collapses the unused ones.
    /// </summary>
    private void CreateObjectVelocityMesh()
    {
        var vertexCount = 1000;

        objectVelocityVertices = new Vector3[vertexCount * 3];
        int[] triangles = new int[vertexCount * 3];
        Color32[] colors = new Color32[vertexCount * 3];

        // Triangle i uses vertices i, i+1, i+2, so each arrow's triangle indices match its vertex
        // slots.
        for (int i = 0; i < triangles.Length; i += 3)
        {
            triangles[i] = i;
            triangles[i + 1] = i + 1;
            triangles[i + 2] = i + 2;
        }

        for (int i = 0; i < colors.Length; i += 3)
        {
            colors[i] = Color32Ex.FromInt(255, 64, 64);
            colors[i + 1] = Color32Ex.FromInt(128, 255, 128);
            colors[i + 2] = Color32Ex.FromInt(255, 64, 64);
        }

        Mesh mesh = new Mesh();
        mesh.MarkDynamic();
        mesh.vertices = objectVelocityVertices;
        mesh.SetIndices(triangles, MeshTopology.Triangles, 0);
        mesh.colors32 = colors;
        objectVelocityMesh.mesh = mesh;
    }

    private void RenderObjectVelocity()
    {
        if (!objectVelocityMesh.gameObject.activeSelf)
            return;

        // index counts only ball tokens, so arrows are packed without gaps for skipped tokens.
        var index = 0;
        var scale = TempVariable.S2.VelocityField_Scale;
        for(int i=0;i<waterTank.MovingTokens.Count;++i)
        {
            var token = waterTank.MovingTokens[i].Token;
            // Only tokens whose FluidAffectedType is Ball get an arrow.
            if (token.FluidAffectedType != WaterToken.FluidAffected.Ball)
                continue;

            var body = waterTank.MovingTokens[i].Body;
            var velo = waterTank.GetFluidForce(body.position);
            Vector2 np = new Vector2(velo.x, velo.y);
            np = np.Perpendicular();
            // Normalized, so every ball arrow has the same base width of 0.2 (0.1 on each side),
            // whatever the force magnitude.
            np = np.normalized;
            var pos = (Vector2)body.position;
            var srcBias = pos - np * 0.1f;
            var dstBias = pos + np * 0.1f;
            var idx = 3 * index;
            objectVelocityVertices[idx] = srcBias;
            // The tip is the body position plus the fluid force scaled by VelocityField_Scale.
            objectVelocityVertices[idx + 1] = body.position + velo * scale;
            objectVelocityVertices[idx + 2] = dstBias;
            index++;
        }

        // Unused slots are reset to zero so arrows from balls present in earlier frames collapse
        // to a point.
        for(int i=3*index;i<objectVelocityVertices.Length;++i)
        {
            objectVelocityVertices[i] = Vector3.zero;
        }

        objectVelocityMesh.mesh.vertices = objectVelocityVertices;
    }

    #endregion Object Velocity

    #region Background and Glass Distortion

    /// <summary>
    /// Builds the same grid as CreateDensityMesh but keeps the UV and colour arrays so
    /// RenderBackground can move UVs and shade vertices each frame.
    /// </summary>
    private void CreateBackgroundMesh()
    {
        var fluid = waterTank.Fluid;
        var width = fluid.Width;
        var height = fluid.Height;
        var vertexCount = width * height;

        var vertices = new Vector3[vertexCount];
        int[] triangles = new int[6 * vertexCount];
        backgroundUvs = new Vector2[vertexCount];
        backgroundColors = new Color32[vertexCount];

        for (int i = 0; i < height; ++i)
        {
            for (int j = 0; j < width; ++j)
            {
                var texU = 1f * j / (width - 1);
                var texV = 1f * i / (height - 1);
                backgroundUvs[i * width + j] = new Vector2(texU, 1f - texV);
                vertices[i * width + j] = new Vector3(texU * WaterTank.TANK_WIDTH, -texV * WaterTank.TANK_HEIGHT, 0);
            }
        }

        for (int i = 0; i < height - 1; ++i)
        {
            for (int j = 0; j < width - 1; ++j)
            {
                int cur = i * width + j;
                int idx = 6 * cur;
                triangles[idx] = cur;
                triangles[idx + 1] = cur + 1;
                triangles[idx + 2] = cur + width + 1;
                triangles[idx + 3] = cur;
                triangles[idx + 4] = cur + width + 1;
                triangles[idx + 5] = cur + width;
            }
        }

        for (int i = 0; i < backgroundColors.Length; ++i)
        {
            // Colours start white; RenderBackground replaces them with emboss grey values.
            backgroundColors[i] = Color32Ex.FromInt(255, 255, 255);
        }

        Mesh mesh = new Mesh();
        mesh.MarkDynamic();
        mesh.vertices = vertices;
        mesh.SetIndices(triangles, MeshTopology.Triangles, 0);
        mesh.uv = backgroundUvs;
        mesh.colors32 = backgroundColors;
        fluidBackgroundMesh.mesh = mesh;
    }

    private void RenderBackground()
    {
        if (!fluidBackgroundMesh.gameObject.activeSelf)
            return;

        var fluid = waterTank.Fluid;
        var width = fluid.Width;
        var height = fluid.Height;

        // One cell step in UV space; e.g. width 11 gives 0.1.
        float xx = 1f / (width - 1);
        float yy = 1f / (height - 1);
        for (int i = 0; i < height; ++i)
        {
            for(int j=0;j<width;++j)
            {
                float x = j * xx;
                float y = i * yy;

                // When this switch is off the UVs are left as they were, either the initial grid
                // or the last displaced frame.
                if (TempVariable.S2.Switch_WaterBendingVelocity)
                {
                    var velo = fluid.GetVelocity(j, i);
                    velo *= TempVariable.S2.Background_UvDisplaceScale;
                    // Displacement is measured in cells: a scaled velocity of 0.5 on x moves u by
                    // half a cell. Since v is 1 - y, positive velocity.y moves v upward.
                    backgroundUvs[i * width + j] = new Vector2(x + xx * velo.x, 1f - y + yy * velo.y);
                }
                
                var emb = fluid.GetDensityEmboss(j, i);
                // Emboss is normalized against Density_Full and clamped to 0..1 before
                // Background_EmbossScale; e.g. half of Density_Full with scale 1 gives 127.
                int b = (int)(Mathf.Clamp01(emb / TempVariable.S2.Density_Full) * TempVariable.S2.Background_EmbossScale * 255);
                backgroundColors[i * width + j] = Color32Ex.FromInt(b, b, b, 255);
            }
        }

        fluidBackgroundMesh.mesh.uv = backgroundUvs;
        fluidBackgroundMesh.mesh.colors32 = backgroundColors;
    }

    #endregion Background and Glass Distortion

    #region Gyro Effect

    private void RenderGyroEffect()
    {
        // Without an enabled gyro the offsets keep their last values, and materials are not given
        // new offsets.
        if (!Input.gyro.enabled)
            return;

        var rotationRate = Input.gyro.rotationRateUnbiased;

        // Running average: new = 0.1 x (rate x scale) + 0.9 x old. Starting from 0 with rate x
        // scale = 0.05, one frame gives 0.005 and later frames approach 0.05. Rotation about y
        // drives the x offset and rotation about x drives the y offset.
        backgroundUVOffset.x = rotationRate.y * GraphicOption.Background_GryoScale * BLEND_RATE + backgroundUVOffset.x * (1f - BLEND_RATE);
        backgroundUVOffset.y = rotationRate.x * GraphicOption.Background_GryoScale * BLEND_RATE + backgroundUVOffset.y * (1f - BLEND_RATE);
        backgroundUVOffset.x = Mathf.Clamp(backgroundUVOffset.x, UV_X_MIN, UV_X_MAX);
        backgroundUVOffset.y = Mathf.Clamp(backgroundUVOffset.y, UV_Y_MIN, UV_Y_MAX);

        // Glass uses the same average and clamps as the background but its own scale, so the two
        // layers can shift by different amounts.
        glassUVOffset.x = rotationRate.y * GraphicOption.Glass_GryoScale * BLEND_RATE + glassUVOffset.x * (1f - BLEND_RATE);
        glassUVOffset.y = rotationRate.x * GraphicOption.Glass_GryoScale * BLEND_RATE + glassUVOffset.y * (1f - BLEND_RATE);
        glassUVOffset.x = Mathf.Clamp(glassUVOffset.x, UV_X_MIN, UV_X_MAX);
        glassUVOffset.y = Mathf.Clamp(glassUVOffset.y, UV_Y_MIN, UV_Y_MAX);

        // The background offset goes only to the background material; the three glass and water
        // materials share the glass offset.
        backgroundMaterial.SetVector("_Offset", backgroundUVOffset);
        waterMaterial.SetVector("_Offset", glassUVOffset);
        waterMaterial2.SetVector("_Offset", glassUVOffset);
        glassFrontMaterial.SetVector("_Offset", glassUVOffset);
    }

    /// <summary>
    /// Runs every active frame, even when the device gyro is disabled, sending the values stored in
    /// the Gyro model.
    /// </summary>
    private void TransferGyroConstant()
    {
        SetGyroConstant(backgroundMaterial);
        SetGyroConstant(glassFrontMaterial);
        SetGyroConstant(airBlobMaterial);
        SetGyroConstant(waterMaterial);
        SetGyroConstant(waterMaterial2);
        SetGyroConstant(stageBase01Material);
    }

    private void SetGyroConstant(Material mat)
    {
        // Besides the gyro values, screenRatio and pumpActive are passed to every one of the six
        // materials.
        UCHook.TransferGyroInformations(mat, screenRatio, gyro.RotationRate, gyro.AccRotationRate, gyro.UserAccel, gyro.AccUserAccel, gyro.GyroGravity, gyro.GyroAccGravity, pumpActive);
    }

    #endregion Gyro Effect
}

/// <summary>
/// Each delegate calls the matching GUILayout Begin, runs the given block, then calls End, so the
/// begin/end pair stays matched around the block.
/// </summary>
public static class GuiX
{
    public static Action<Action> Horizontal = (Action horizontalBlockActions) =>
    {
        GUILayout.BeginHorizontal();
        horizontalBlockActions();
        GUILayout.EndHorizontal();
    };
    public static Action<Action> Vertical = (Action verticalBlockActions) =>
    {
        GUILayout.BeginVertical();
        verticalBlockActions();
        GUILayout.EndVertical();
    };
    public static Action<GUIStyle, Action> VerticalStyled = (GUIStyle blockStyle, Action verticalBlockActions) =>
    {
        // A null style falls back to the unstyled BeginVertical.
        if (blockStyle == null)
            GUILayout.BeginVertical();
        else
            GUILayout.BeginVertical(blockStyle);

        verticalBlockActions();
        GUILayout.EndVertical();
    };
}
