/*
 * Shows a counter value from 0 to 15 on a single quad by picking one of sixteen stacked rows of a
 * texture through the mesh's second UV set. Start builds the quad once, and each assignment to
 * Counter rewrites uv2. Assignments made before Start use all-zero corners until Start runs.
 * Reading MeshFilter.mesh gives this renderer its own mesh instance.
 */
using UnityEngine;


using Melvezo;

/** 
 * @brief: 카운터 숫자 표시기
 * @note: 
 *  ● 필드 캐릭터몸에 부착된 토큰 숫자를 표시
 */
[AddComponentMenu("My/WaterTokenCounter")]
public class WaterTokenCounter : MonoBehaviour {
    private int counter;
    public int Counter {
        get {
            return this.counter;
        }
        set {
            this.counter = value;
            this.UpdateUV();
        }
    }

    private Vector2[] quadPositions = new Vector2[4];
    private Vector2[] counterUVs = new Vector2[4];

    private void Start() {
        this.SetupVertices();
        this.UpdateUV();
    }

    private void UpdateUV() {
        int i;
        for(i = 0; i < counterUVs.Length; ++i) {
            counterUVs[i].x = quadPositions[i].x;
            // Rows are 1/16 high: counter 0 maps y to 15/16..1, counter 15 to 0..1/16, and values
            // outside 0-15 fall outside the 0-1 range.
            counterUVs[i].y = (quadPositions[i].y + (15.0f - this.counter)) / 16.0f;
        }

        var mesh = this.GetComponent<MeshFilter>().mesh;
        mesh.uv2 = counterUVs;
    }

    private void SetupVertices() {
        var mesh = this.GetComponent<MeshFilter>().mesh;

        this.quadPositions[0].x = 0.0f;
        this.quadPositions[0].y = 0.0f;
        this.quadPositions[1].x = 1.0f;
        this.quadPositions[1].y = 0.0f;
        this.quadPositions[2].x = 1.0f;
        this.quadPositions[2].y = 1.0f;
        this.quadPositions[3].x = 0.0f;
        this.quadPositions[3].y = 1.0f;

        // All four vertices sit at the local origin; the corner offsets travel in the vertex
        // colors below, where r and g are 0.25 or 0.75 per corner.
        Vector3[] vertices = new Vector3[4] {
            new Vector3(0, 0, 0),
            new Vector3(0, 0, 0),
            new Vector3(0, 0, 0),
            new Vector3(0, 0, 0),
        };

        Color[] colors = new Color[4];
        for (int i = 0; i < 4; ++i) {
            colors[i].r = (quadPositions[i].x - 0.5f) * 0.5f + 0.5f;
            colors[i].g = (quadPositions[i].y - 0.5f) * 0.5f + 0.5f;
            colors[i].b = 0.5f;
            colors[i].a = 0f;
        }

        mesh.vertices = vertices;
        mesh.colors = colors;

        // Two triangles, 0-3-2 and 0-2-1, cover the quad from the corners set above.
        var indices = new int[6] { 0, 3, 2, 0, 2, 1};
        mesh.SetIndices(indices, MeshTopology.Triangles, 0);
        mesh.RecalculateBounds();
    }
}
