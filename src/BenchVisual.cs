/*
 * Builds procedural meshes for a workbench laid with hides, thread and tools, and for its two
 * extension pieces, under a given parent. The parts come from three sources: a unit-sized beam
 * taken from the wood_beam_1 prefab, meshes and materials copied from other prefabs, and generated
 * leather, strap and tool shapes. Build must run before BuildExtension, because it fills the
 * static beam and material fields that later calls and helpers such as Surface and Loop read. Part
 * and Beam place scaled children, Item fits copied prefab meshes into a box, and RestOn settles
 * groups on a surface height. Each build ends with Combine, which merges every renderer under its
 * root into one mesh per material instance and removes the originals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
namespace SolreTec.ArmorInscriptions
{
    /// <summary>
    /// Every member is static, so the beam mesh and materials made by one Build call stay in the
    /// fields below and are reused by later BuildExtension calls; a second Build replaces them.
    /// </summary>
    internal static class BenchVisual
    {
        /// <summary>
        /// Unit-sized copy of the beam prefab's mesh made by Normalize: centred on the origin,
        /// spanning -.5 to .5 on each axis, with its longest side along +Z. Part scales therefore
        /// read as metres, with Z as the length.
        /// </summary>
        private static Mesh beam;
        /// <summary>
        /// Material of the beam prefab's visual. Surface copies it, so Surface also needs Build to
        /// have run.
        /// </summary>
        private static Material wood;
        /// <summary>
        /// hide tints the DeerHide material, while thread and bone tint the Wood prefab's material;
        /// Loop draws with thread.
        /// </summary>
        private static Material hide;
        private static Material thread;
        private static Material bone;

        /// <summary>
        /// Creates an empty child on the parent's layer. SetParent with false keeps the child's
        /// local transform at identity, so positions set later are relative to the parent.
        /// </summary>
        private static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name) { layer = parent.layer };
            child.transform.SetParent(parent.transform, false);
            return child;
        }
        /// <summary>
        /// Adds one visible child. Mesh and material are assigned as shared references, not copied,
        /// which lets Combine later group parts that use the same material instance.
        /// </summary>
        private static void Part(GameObject parent, string name, Mesh mesh, Material mat,
            Vector3 pos, Vector3 scale, Quaternion rotation)
        {
            var child = Child(parent, name);
            child.transform.localPosition = pos;
            child.transform.localScale = scale;
            child.transform.localRotation = rotation;
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            child.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        /// <summary>
        /// Looks the prefab up through Jotunn's PrefabManager and returns the material of the first
        /// MeshRenderer under it, inactive ones included. A missing prefab, renderer or material
        /// throws instead of returning null.
        /// </summary>
        private static Material Native(string prefab)
        {
            var source = PrefabManager.Instance.GetPrefab(prefab);
            var renderer = source ? source.GetComponentInChildren<MeshRenderer>(true) : null;
            if (!renderer || !renderer.sharedMaterial)
                throw new InvalidOperationException("Missing material: " + prefab);
            return renderer.sharedMaterial;
        }

        /// <summary>
        /// Returns a new material copied from the source and leaves the source untouched. Colour,
        /// metallic and glossiness are set only when the shader has those properties, so other
        /// shaders keep their values.
        /// </summary>
        private static Material Tint(Material source, Color color)
        {
            var material = new Material(source);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0f);
            return material;
        }

        /// <summary>
        /// Builds the bench under parent and returns its root. It also fills the static fields, so
        /// it must run before BuildExtension. Positions are in the root's local space, with the
        /// floor at y 0.
        /// </summary>
        internal static GameObject Build(GameObject parent)
        {
            var beamPrefab = PrefabManager.Instance.GetPrefab("wood_beam_1");
            // The mesh and material come from the object in the piece's WearNTear m_new field,
            // searched including inactive children.
            var visual = beamPrefab.GetComponent<WearNTear>().m_new;
            var filter = visual.GetComponentInChildren<MeshFilter>(true);
            // Normalize bakes the filter's transform into the prefab root's space before fitting
            // the mesh to the unit box.
            beam = Normalize(beamPrefab, filter); wood = visual.GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
            hide = Tint(Native("DeerHide"), new Color(.8f, .65f, .46f));
            thread = Tint(Native("Wood"), new Color(.78f, .62f, .4f));
            bone = Tint(Native("Wood"), new Color(.95f, .87f, .64f));
            var root = Child(parent, "InscriptionBenchVisual");
            // Five planks sit at z -.42, -.21, 0, .21 and .42. Each is .2 deep once the 90 degree
            // yaw turns the mesh's length onto X, so they leave .01 gaps and span X ±1.05. Their
            // top lies at 1 + .1/2 = 1.05.
            for (int i = 0; i < 5; i++) Part(root, "TopPlank", beam, wood, new Vector3(0f, 1f, -.42f + i * .21f), new Vector3(.2f, .1f, 2.1f), Quaternion.Euler(0f, 90f, 0f));
            // Four legs at X ±.86 and Z ±.38 run from the floor to the plank centre height of 1.
            foreach (float x in new[] { -.86f, .86f }) foreach (float z in new[] { -.38f, .38f }) Beam(root, wood, new Vector3(x, 0f, z), new Vector3(x, 1f, z), .15f);
            for (int i = 0; i < 4; i++) Part(root, "ShelfPlank", beam, wood, new Vector3(0f, .27f, -.3f + i * .2f), new Vector3(.18f, .08f, 1.8f), Quaternion.Euler(0f, 90f, 0f));
            // Diagonal braces on each side rise from .35 on a leg inward to X ±.38, just under the
            // top.
            foreach (float z in new[] { -.37f, .37f }) { Beam(root, wood, new Vector3(-.85f, .35f, z), new Vector3(-.38f, .92f, z), .09f); Beam(root, wood, new Vector3(.85f, .35f, z), new Vector3(.38f, .92f, z), .09f); }
            foreach (float x in new[] { -.95f, .95f }) Beam(root, wood, new Vector3(x, 1f, .45f), new Vector3(x, 1.85f, .45f), .1f);
            // The rear shelf's top is at 1.48 + .08/2 = 1.52, and it spans Z .19 to .53.
            Part(root, "RearShelf", beam, wood, new Vector3(0f, 1.48f, .36f), new Vector3(.34f, .08f, 1.96f), Quaternion.Euler(0f, 90f, 0f));
            // Brackets run from the posts at height 1.15 forward and up to Z .2, under the shelf's
            // front edge.
            foreach (float x in new[] { -.85f, .85f }) Beam(root, wood, new Vector3(x, 1.15f, .45f), new Vector3(x, 1.45f, .2f), .065f);
            // Each box centre is chosen so its bottom meets the shelf top: 1.67 - .3/2, 1.62 -
            // .2/2 and 1.7 - .36/2 all give 1.52.
            StorageBox(root, new Vector3(-.57f, 1.67f, .36f), new Vector3(.53f, .3f, .28f));
            StorageBox(root, new Vector3(.0f, 1.62f, .36f), new Vector3(.25f, .2f, .25f));
            StorageBox(root, new Vector3(.55f, 1.7f, .36f), new Vector3(.36f, .36f, .28f));
            // The first box's front wall spans Z .2025 to .2375 (.22 ± .035/2). The patch face at
            // .196 - .002 = .194 and its stitches at .191 sit just in front of it.
            BlankBoxPatch(root, new Vector3(-.57f, 1.67f, .196f));
            // HideMesh has radius .5, so this scale gives an oval about .96 by .68 across, placed
            // .008 above the 1.05 top.
            Part(root, "HideMat", HideMesh(), hide, new Vector3(-.35f, 1.058f, -.12f), new Vector3(.96f, 1f, .68f), Quaternion.identity);
            // The lower shelf's top is at .27 + .08/2 = .31.
            Item(root, "DeerHide", "FoldedHideA", new Vector3(-.16f, .38f, 0f), new Vector3(.75f, .15f, .45f));
            Item(root, "LeatherScraps", "FoldedHideB", new Vector3(.05f, .49f, 0f), new Vector3(.65f, .1f, .4f));
            // Stretched to 1.65 along Z around Z -.3, the hide would reach Z -1.125. Drape bends
            // every part beyond Z -.44 down over the front (see Item).
            Item(root, "DeerHide", "DrapedHide", new Vector3(.44f, 1.1f, -.3f), new Vector3(1.02f, .025f, 1.65f), false, true);
            Item(root, "DeerHide", "HidePileMiddle", new Vector3(.44f, 1.14f, -.05f), new Vector3(1.03f, .035f, .85f));
            Item(root, "DeerHide", "HidePileTop", new Vector3(.48f, 1.18f, -.02f), new Vector3(.94f, .035f, .77f));
            // Thread bundles are scaled uniformly and turned 90 degrees about Z so they lie on
            // their sides.
            var firstRoll = Item(root, "LinenThread", "ThreadBundleA", new Vector3(-.75f, 1.16f, .17f), new Vector3(.2f, .25f, .2f), true, false, new Vector3(0f,12f,90f));
            var secondRoll = Item(root, "LinenThread", "ThreadBundleB", new Vector3(-.5f, 1.16f, .17f), new Vector3(.2f, .25f, .2f), true, false, new Vector3(0f,-9f,90f));
            var thirdRoll = Item(root, "LinenThread", "ThreadBundleC", new Vector3(-.63f, 1.32f, .17f), new Vector3(.2f, .25f, .2f), true, false, new Vector3(0f,5f,90f));
            // The two lower bundles rest .002 above the 1.05 top. The third is placed .012 below
            // the higher of their tops, so it settles into the gap between them rather than
            // sitting on one.
            float surface = Mathf.Max(RestOn(firstRoll, 1.052f), RestOn(secondRoll, 1.052f));
            RestOn(thirdRoll, surface - .012f);
            Item(root, "BronzeNails", "UpholsteryTacks", new Vector3(-.81f, 1.08f, -.32f), new Vector3(.12f, .035f, .11f));
            Beam(root, bone, new Vector3(-.67f, 1.085f, -.28f), new Vector3(-.17f, 1.085f, -.06f), .016f);
            Item(root, "Flint", "FlintTool", new Vector3(-.15f, 1.085f, -.35f), new Vector3(.19f, .035f, .1f));
            // Flat ring of thread in the XZ plane; it reads the static thread set above.
            Loop(root, new Vector3(-.5f, 1.09f, -.06f), .13f, false);
            // Combine must come last, because it merges only the renderers that exist when it
            // runs.
            Combine(root);
            return root;
        }

        /// <summary>
        /// Builds one of two extension pieces under parent: the leather rack when tools is false,
        /// the stitching table when it is true. It reads the static beam and wood that Build sets,
        /// and like Build it ends by merging all parts.
        /// </summary>
        internal static GameObject BuildExtension(GameObject parent, bool tools)
        {
            var root = Child(parent, tools ? "StitchingToolsVisual" : "LeatherRackVisual");
            if (!tools)
            {
                // Two uprights stand at X ±.63. Each has a foot running ±.32 along Z, a brace from
                // the foot up to .43, and lashings at rail height and near the base.
                foreach (float x in new[] { -.63f, .63f })
                {
                    Beam(root, wood, new Vector3(x, .05f, 0f), new Vector3(x, 1.72f, 0f), .11f);
                    Beam(root, wood, new Vector3(x, .06f, -.32f), new Vector3(x, .06f, .32f), .13f);
                    Beam(root, wood, new Vector3(x, .1f, -.28f), new Vector3(x, .43f, 0f), .075f);
                    Lash(root, new Vector3(x, 1.52f, 0f)); Lash(root, new Vector3(x, .2f, 0f));
                }
                // The rail at 1.52 runs X ±.72, past both uprights. The hanging leathers below are
                // centred on the same height.
                Beam(root, wood, new Vector3(-.72f, 1.52f, 0f), new Vector3(.72f, 1.52f, 0f), .1f);
                var racked = new[] { new Color(.4f,.23f,.12f), new Color(.61f,.4f,.23f), new Color(.3f,.16f,.09f) };
                // Three leathers hang at X -.4, 0 and .4. Each has its own RackLeather shape and
                // its own grain texture, seeded 7, 8 and 9.
                for (int i = 0; i < 3; i++) Part(root, "IndividualDrapedLeather", RackLeather(i), LeatherSurface(racked[i], i + 7),
                    new Vector3(-.4f + i * .4f, 1.52f, 0f), Vector3.one, Quaternion.identity);
                // The slat's top is at .16 + .06/2 = .19, so the stack placed at .2 starts just
                // above it.
                Part(root, "LowSlat", beam, wood, new Vector3(0f,.16f,0f), new Vector3(.35f,.06f,1.25f), Quaternion.Euler(0f,90f,0f));
                TailoringLeatherStack(root, new Vector3(0f,.2f,0f), .8f);
            }
            else
            {
                foreach (float x in new[] { -.34f, .34f }) foreach (float z in new[] { -.24f, .24f }) Beam(root, wood, new Vector3(x, 0f, z), new Vector3(x, .9f, z), .1f);
                // Three planks sit at Z -.22, 0 and .22, each .21 deep and .86 long along X. The
                // table top is at .9 + .07/2 = .935, the height the later placements build on.
                for (int i = 0; i < 3; i++) Part(root, "TablePlank", beam, wood, new Vector3(0f, .9f, -.22f + i * .22f), new Vector3(.21f, .07f, .86f), Quaternion.Euler(0f, 90f, 0f));
                // The lower shelf's top is at .25 + .03 = .28, just under the .285 stack below.
                Part(root, "LowerShelf", beam, wood, new Vector3(0f,.25f,0f), new Vector3(.5f,.06f,.72f), Quaternion.Euler(0f,90f,0f));
                // One dark grey material serves every metal part, so Combine merges them into a
                // single mesh.
                var metal = Surface(new Color(.24f,.26f,.27f));
                // At each leg, Mathf.Sign pushes the plates away from the centre. For the leg at X
                // -.36 the side plate sits at X -.425; for Z .27 the front plate sits at Z .335
                // and its rivet at .348.
                foreach (float x in new[] { -.36f, .36f }) foreach (float z in new[] { -.27f, .27f })
                {
                    Part(root, "BracketFront", beam, metal, new Vector3(x, .875f, z + Mathf.Sign(z) * .065f), new Vector3(.018f,.09f,.13f), Quaternion.Euler(0f,90f,0f));
                    Part(root, "BracketSide", beam, metal, new Vector3(x + Mathf.Sign(x) * .065f, .875f, z), new Vector3(.018f,.09f,.13f), Quaternion.identity);
                    Part(root, "Rivet", Cylinder(), metal, new Vector3(x, .875f, z + Mathf.Sign(z) * .078f), new Vector3(.022f,.012f,.022f), Quaternion.Euler(90f,0f,0f));
                }
                // The clamp is its own child, so its parts are placed relative to (-.18, .94, 0),
                // .005 above the table top.
                var clamp = Child(root, "StitchingClamp");
                clamp.transform.localPosition = new Vector3(-.18f, .94f, 0f);
                Part(clamp, "ClampBase", beam, wood, new Vector3(0f, .025f, 0f), new Vector3(.2f, .05f, .32f), Quaternion.Euler(0f,90f,0f));
                foreach (float x in new[] { -.09f, .09f })
                    Part(clamp, "BroadJaw", beam, wood, new Vector3(x, .16f, 0f), new Vector3(.055f, .27f, .15f), Quaternion.Euler(0f, 0f, x < 0f ? -7f : 7f));
                // A metal screw rod passes through both jaws, spanning X ±.17 at height .14.
                Beam(clamp, metal, new Vector3(-.17f, .14f, 0f), new Vector3(.17f, .14f, 0f), .018f);
                // Rotating the cylinder 90 degrees about Z lays its axis along X, at the rod's
                // end.
                Part(clamp, "ScrewKnob", Cylinder(), wood, new Vector3(.18f, .14f, 0f), new Vector3(.065f,.035f,.065f), Quaternion.Euler(0f,0f,90f));
                // Reuses the second rack leather shape, scaled down to sit between the jaws.
                Part(clamp, "LeatherBeingSewn", RackLeather(1), LeatherSurface(new Color(.48f,.28f,.14f),19), new Vector3(0f,.27f,0f), new Vector3(.36f,.24f,.32f), Quaternion.identity);
                // This local hides the static thread field inside this branch only.
                var thread = Surface(new Color(.73f,.65f,.46f));
                // Five short stitches .022 apart, each slanting slightly down toward -Z.
                for (int i = 0; i < 5; i++) Beam(clamp, thread, new Vector3(-.045f + i * .022f, .252f, -.038f), new Vector3(-.035f + i * .022f, .241f, -.041f), .004f);
                // A shallow tool block provides resting places for a row of spools.
                Part(root, "ToolBlock", beam, wood, new Vector3(.22f, .96f, .18f), new Vector3(.13f,.06f,.3f), Quaternion.Euler(0f,90f,0f));
                for (int i = 0; i < 3; i++)
                {
                    // Pegs stand at X .12, .21 and .30. Each is a wooden stub on the block, topped
                    // by a thin metal spindle reaching 1.32.
                    float x = .12f + i * .09f;
                    Beam(root, wood, new Vector3(x, .98f, .18f), new Vector3(x, 1.09f, .18f), .035f);
                    Beam(root, metal, new Vector3(x, 1.09f, .18f), new Vector3(x, 1.32f, .18f), .009f);
                }
                // Each bundle is rotated 90 degrees about X and then moved so its lowest point is
                // at .938, .003 above the .935 top.
                for (int i = 0; i < 3; i++) RestOn(Item(root, "LinenThread", "ThreadBundle", new Vector3(.1f + i * .1f, 1f, -.18f),
                    new Vector3(.09f,.18f,.09f), true, false, new Vector3(90f,0f,0f)), .938f);
                Shears(root, metal, new Vector3(-.2f, .945f, -.19f));
                TailoringLeatherStack(root, new Vector3(0f, .285f, 0f), .58f);
            }
            Combine(root);
            return root;
        }

        /// <summary>
        /// Copies wood with a white tint and swaps in an 8 by 8 point-filtered tile. Pixel
        /// brightness runs .9 to 1.05 times colour: pixel 1 gives 13 % 7 = 6, so .9 + .15 = 1.05,
        /// and pixel 2 gives 5, so 1.025. Normal map and emission are cleared so only this flat
        /// tile shapes the look. Each call makes a new material, so Combine gives each call its own
        /// merged mesh.
        /// </summary>
        private static Material Surface(Color color)
        {
            var material = Tint(wood, Color.white);
            var texture = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            var pixels = new Color[64];
            for (int i = 0; i < 64; i++) pixels[i] = color * (.9f + (i * 13) % 7 * .025f);
            texture.SetPixels(pixels); texture.Apply();
            texture.filterMode = FilterMode.Point; material.mainTexture = texture;
            material.mainTextureScale = Vector2.one; material.mainTextureOffset = Vector2.zero;
            material.DisableKeyword("_NORMALMAP");
            if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            return material;
        }
        /// <summary>
        /// Builds on Surface, then replaces the texture with a 32 by 32 one. Each pixel's
        /// brightness is .9 plus a seeded random 0 to .15 plus a ±.025 sine ripple, about .875 to
        /// 1.075 times colour. The same seed gives the same grain within one runtime, and alpha is
        /// forced to 1.
        /// </summary>
        private static Material LeatherSurface(Color color, int seed)
        {
            var material = Surface(color);
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            var pixels = new Color[32 * 32]; var random = new System.Random(seed);
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
            {
                float grain = .9f + (float)random.NextDouble() * .15f + .025f * Mathf.Sin(x * .6f + y * .31f + seed);
                var c = color * grain; c.a = 1f; pixels[y * 32 + x] = c;
            }
            texture.SetPixels(pixels); texture.Apply(); texture.filterMode = FilterMode.Point;
            material.mainTexture = texture; return material;
        }
        /// <summary>
        /// Two crossing straps around a post, one tilted each way, sharing one material. Each Lash
        /// call makes a new material, though, so Combine does not merge separate lashings with each
        /// other.
        /// </summary>
        private static void Lash(GameObject root, Vector3 center)
        {
            var material = LeatherSurface(new Color(.32f,.16f,.075f),31);
            for (int direction = -1; direction <= 1; direction += 2)
                Part(root, "DiagonalLeatherLashing", LashingMesh(direction), material, center, Vector3.one, Quaternion.identity);
        }
        /// <summary>
        /// Builds one closed strap loop around the origin. Its 48 segments step by PI/24, so
        /// together they cover a full turn.
        /// </summary>
        private static Mesh LashingMesh(int direction)
        {
            var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
            const int segments = 48; float half = .017f;
            for (int i = 0; i < segments; i++)
            {
                float a0 = i * Mathf.PI / (segments / 2), a1 = (i + 1) * Mathf.PI / (segments / 2);
                float c0 = Mathf.Cos(a0), s0 = Mathf.Sin(a0), c1 = Mathf.Cos(a1), s1 = Mathf.Sin(a1);
                // Taking the square root of |cos| and |sin| pushes points toward the corners,
                // giving a rounded square with half-widths .096 in X and .086 in Z. Y follows
                // direction * .063 * cos, so the loop rises on one side and falls on the other.
                // Directions -1 and 1 give the two crossing diagonals.
                Vector3 p0 = new Vector3(Mathf.Sign(c0) * Mathf.Sqrt(Mathf.Abs(c0)) * .096f, direction * .063f * c0, Mathf.Sign(s0) * Mathf.Sqrt(Mathf.Abs(s0)) * .086f);
                Vector3 p1 = new Vector3(Mathf.Sign(c1) * Mathf.Sqrt(Mathf.Abs(c1)) * .096f, direction * .063f * c1, Mathf.Sign(s1) * Mathf.Sqrt(Mathf.Abs(s1)) * .086f);
                // furrow is a radial offset of ±.004 and normal a vertical one of ±.017, so the
                // strap's cross-section is .008 thick and .034 tall.
                Vector3 furrow0 = new Vector3(c0,0f,s0) * .004f; Vector3 furrow1 = new Vector3(c1,0f,s1) * .004f;
                Vector3 normal = Vector3.up * half;
                // Outer, inner, top and bottom faces of this segment, each with its own four
                // vertices.
                LeatherFace(vertices, uv, triangles, p0-normal+furrow0,p1-normal+furrow1,p1+normal+furrow1,p0+normal+furrow0);
                LeatherFace(vertices, uv, triangles, p0+normal-furrow0,p1+normal-furrow1,p1-normal-furrow1,p0-normal-furrow0);
                LeatherFace(vertices, uv, triangles, p0+normal+furrow0,p1+normal+furrow1,p1+normal-furrow1,p0+normal-furrow0);
                LeatherFace(vertices, uv, triangles, p0-normal-furrow0,p1-normal-furrow1,p1-normal+furrow1,p0-normal+furrow0);
            }
            // Swapping the second and third index of every triangle reverses its winding, so each
            // face points the opposite way to the order written above.
            for (int i = 0; i < triangles.Count; i += 3) { int swap = triangles[i+1]; triangles[i+1] = triangles[i+2]; triangles[i+2] = swap; }
            return LeatherMesh(vertices, uv, triangles);
        }
        /// <summary>
        /// A hide hung over a rail, built as two offset sheets joined at their edges. u runs along
        /// the hide over the rail and v runs across it. Variants 0, 1 and 2 pick width .35, .4 or
        /// .34 and length 1.48, 1.27 or 1.6.
        /// </summary>
        private static Mesh RackLeather(int variant)
        {
            var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
            const int across = 32, along = 12; float width = variant == 0 ? .35f : variant == 1 ? .4f : .34f;
            float drape = variant == 1 ? 1.27f : variant == 0 ? 1.48f : 1.6f;
            for (int face = 0; face < 2; face++)
            {
                for (int x = 0; x <= across; x++) for (int y = 0; y <= along; y++)
                {
                    float v = y / (float)along, u = x / (float)across;
                    // a is the distance along the hide from its middle, up to ±drape/2. taper
                    // narrows the ends by up to 13%, with a small sine wobble.
                    float a = (u - .5f) * drape, taper = 1f - .13f * Mathf.Pow(Mathf.Abs(u - .5f) * 2, 4) + .035f * Mathf.Sin(u * 19 + variant * 3);
                    float lateral = (v - .5f) * width * taper + .01f * Mathf.Sin(u * 11 + variant);
                    // The hide follows a quarter circle of radius .105 on each side, then hangs
                    // straight. For variant 0 at u 0: a = -.74 and angle caps at PI/2, so z is
                    // about -.105 and height = -(.74 - .105 * PI/2) ≈ -.575.
                    float radius = .105f, angle = Mathf.Min(Mathf.Abs(a) / radius, Mathf.PI / 2), sign = Mathf.Sign(a);
                    // The two faces sit .003 outside and inside that circle, giving the hide a
                    // thickness of .006.
                    float offset = face == 0 ? .003f : -.003f;
                    float z = sign * (radius + offset) * Mathf.Sin(angle)
                        + .014f * Mathf.Sin(v * 9 + variant * 2) * Mathf.Clamp01((Mathf.Abs(a) - .17f) * 4);
                    float height = (radius + offset) * Mathf.Cos(angle) - Mathf.Max(0, Mathf.Abs(a) - radius * Mathf.PI * .5f);
                    height += .022f * Mathf.Clamp01((Mathf.Abs(a) - .17f) * 4) * Mathf.Sin(v * 8 + variant * 1.7f);
                    vertices.Add(new Vector3(lateral, height, z)); uv.Add(new Vector2(v, u));
                }
            }
            // Vertices were added face by face, then by x, then by y. Vertex (face, x, y) is
            // therefore at face * offsetVertex + x * row + y; here row is 13 and offsetVertex is
            // 429.
            int row = along + 1; int offsetVertex = row * (across + 1);
            for (int x = 0; x < across; x++) for (int y = 0; y < along; y++)
            {
                int i = x * row + y, right = i + 1, up = i + row + 1, left = i + row;
                // The back face uses the same quads with reversed order, so it faces the other
                // way.
                triangles.AddRange(new[] { i, left, up, i, up, right, i + offsetVertex, right + offsetVertex, up + offsetVertex, i + offsetVertex, up + offsetVertex, left + offsetVertex });
            }
            // These strips close the long edges and the ends, joining each front vertex to its
            // back copy. Edge 0 faces the other way, so its a and b swap.
            for (int x = 0; x < across; x++)
            {
                foreach (int edge in new[] { 0, along })
                {
                    int a = x * row + edge, b = a + row;
                    if (edge == 0) { int swap = a; a = b; b = swap; }
                    triangles.AddRange(new[] { a, b, b + offsetVertex, a, b + offsetVertex, a + offsetVertex });
                }
            }
            for (int y = 0; y < along; y++) foreach (int edge in new[] { 0, across })
            {
                int a = edge * row + y, b = a + 1;
                if (edge == 0) { int swap = a; a = b; b = swap; }
                triangles.AddRange(new[] { a, b + offsetVertex, b, a, a + offsetVertex, b + offsetVertex });
            }
            return LeatherMesh(vertices, uv, triangles);
        }
        /// <summary>
        /// Wraps the lists into a mesh with all-white vertex colours and recalculated normals,
        /// tangents and bounds. Normals average only over triangles that share a vertex, so faces
        /// built on their own vertices keep hard edges.
        /// </summary>
        private static Mesh LeatherMesh(List<Vector3> v, List<Vector2> uv, List<int> t)
        {
            var mesh = new Mesh(); mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
            mesh.colors = Enumerable.Repeat(Color.white, v.Count).ToArray(); mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds(); return mesh;
        }
        private static void FoldedPile(GameObject root, Vector3 pos, float width)
        {
            var colours = new[] { new Color(.45f,.27f,.16f), new Color(.92f,.75f,.52f), new Color(.65f,.4f,.24f) };
            float surface = pos.y;
            for (int i = 0; i < 3; i++) surface = RestOn(Item(root, "DeerHide", "FoldedLeather", new Vector3(pos.x + (i - 1) * .025f, 0f, pos.z),
                new Vector3(width - i * .045f, .018f, .65f), false, false, new Vector3(90f,i*7-7,0f), true, colours[i]), surface + .003f);
        }

        /// <summary>
        /// The three layers use seeds 41, 42 and 43, shift -.017, 0 and .017 in X, and turn -5, 0
        /// and 5 degrees.
        /// </summary>
        private static void TailoringLeatherStack(GameObject root, Vector3 pos, float width = .58f)
        {
            var colours = new[]{new Color(.3f,.15f,.075f),new Color(.51f,.31f,.16f),new Color(.68f,.47f,.27f)};
            // Each bundle is .035 narrower and .075 higher. The profile runs from .012 - .006 = .006
            // to .058 + .006 = .064, which leaves about .017 between layers before the wobble.
            for (int i = 0; i < 3; i++) Part(root, "FoldedLeatherBundle", FoldedLeatherMesh(width - i * .035f, i),
                LeatherSurface(colours[i], i + 41), pos + new Vector3((i - 1) * .017f, i * .075f, 0f), Vector3.one,
                Quaternion.Euler(0f, (i-1)*5f, 0f));
        }
        /// <summary>
        /// A leather sheet folded back on itself, with its width across X. The profile is swept
        /// along X and thickened, then subdivided and bent.
        /// </summary>
        private static Mesh FoldedLeatherMesh(float width, int variant)
        {
            // Profile points are (Z, Y): a lower layer at Y .012 from Z -.18 to .14, a rounded
            // fold out to Z .185, and an upper layer at Y .058 back to Z -.18.
            var spine = new[]{new Vector2(-.18f,.012f),new Vector2(.14f,.012f),new Vector2(.17f,.018f),new Vector2(.185f,.035f),new Vector2(.17f,.052f),new Vector2(.14f,.058f),new Vector2(-.18f,.058f)};
            var outer = new Vector2[spine.Length]; var inner = new Vector2[spine.Length];
            // The tangent at each point comes from its neighbours, falling back to one side at the
            // two ends. Turning it 90 degrees and scaling by .006 gives the outer and inner edges.
            for (int i = 0; i < spine.Length; i++) { Vector2 direction=(spine[Mathf.Min(i+1,spine.Length-1)]-spine[Mathf.Max(i-1,0)]).normalized;
                Vector2 normal = new Vector2(-direction.y,direction.x) * .006f; outer[i]=spine[i]+normal; inner[i]=spine[i]-normal; }
            var vertices=new List<Vector3>(); var uv=new List<Vector2>(); var triangles=new List<int>();
            for (int i=0;i<spine.Length-1;i++)
            {
                Vector3 a=new Vector3(-width*.5f,outer[i].y,outer[i].x), b=new Vector3(width*.5f,outer[i].y,outer[i].x);
                Vector3 c=new Vector3(width*.5f,outer[i+1].y,outer[i+1].x), d=new Vector3(-width*.5f,outer[i+1].y,outer[i+1].x);
                Vector3 e=new Vector3(-width*.5f,inner[i].y,inner[i].x), f=new Vector3(width*.5f,inner[i].y,inner[i].x);
                Vector3 g=new Vector3(width*.5f,inner[i+1].y,inner[i+1].x), h=new Vector3(-width*.5f,inner[i+1].y,inner[i+1].x);
                // For each profile segment: outer and inner surfaces plus the two side walls at X
                // ±width/2. The first and last segments also close the open ends.
                LeatherFace(vertices,uv,triangles,a,d,c,b); LeatherFace(vertices,uv,triangles,e,f,g,h);
                LeatherFace(vertices,uv,triangles,a,e,h,d); LeatherFace(vertices,uv,triangles,b,c,g,f);
                if (i==0) LeatherFace(vertices,uv,triangles,a,b,f,e);
                if (i==spine.Length-2) LeatherFace(vertices,uv,triangles,d,h,g,c);
            }
            // SubdivideHide turns each triangle into 64, so the bending below has vertices to
            // move.
            var mesh=new Mesh(); mesh.SetVertices(vertices); mesh.SetUVs(0,uv); mesh.SetTriangles(triangles,0); SubdivideHide(mesh);
            var changed=mesh.vertices; for (int i=0;i<changed.Length;i++)
            { Vector3 p=changed[i]; float n=p.x/(width*.5f), along=(p.z+.18f)/.365f, v=variant*1.9f;
                // edge is near 0 except at the corners. At n 1 and along 1 it is 1, pulling the
                // corner .012 inward in X and .009 in Z; at along .5 it is 0 for any n.
                float edge=Mathf.Pow(Mathf.Abs(n),8)*Mathf.Pow(Mathf.Abs(along-.5f)*2,6);
                p.x += Mathf.Sign(n)*(.008f*Mathf.Sin(along*12+v)+.004f*Mathf.Sin(along*25+v)) - .012f*Mathf.Sign(n)*edge;
                p.z += .012f*Mathf.Sin(n*6+v)*Mathf.Pow(Mathf.Abs(along-.5f)*2,4) - .009f*Mathf.Sign(along-.5f)*edge;
                // The Y term sags the sheet by up to .003 at the middle, falling to zero at the
                // side edges and at the ends.
                p.y += .004f*Mathf.Sin(n*4+along*3+v) - .003f*(1-n*n)*Mathf.Sin(along*Mathf.PI);
                changed[i]=p; }
            mesh.vertices=changed; mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds(); return mesh;
        }
        /// <summary>
        /// Appends a quad as triangles (a,b,c) and (a,c,d) on four new vertices with corner UVs, so
        /// each quad has its own vertices and its own UV square.
        /// </summary>
        private static void LeatherFace(List<Vector3> vertices,List<Vector2> uv,List<int> triangles,Vector3 a,Vector3 b,Vector3 c,Vector3 d)
        { int start=vertices.Count; vertices.AddRange(new[]{a,b,c,d}); uv.AddRange(new[]{Vector2.zero,Vector2.right,Vector2.one,Vector2.up}); triangles.AddRange(new[]{start,start+1,start+2,start,start+2,start+3}); }
        /// <summary>
        /// Shears lie in the XZ plane at pos. Each side gets an elliptical handle loop (.048 by
        /// .030) centred at X -.1, a shank to the pivot at the origin, and a blade turned 12
        /// degrees outward. A rivet covers the pivot.
        /// </summary>
        private static void Shears(GameObject root, Material metal, Vector3 pos)
        {
            var shears = Child(root,"TailoringShears"); shears.transform.localPosition=pos;
            foreach (float side in new[]{-1f,1f})
            {
                float z=side*.044f;
                // Twenty steps of PI/10 close the handle loop.
                for (int i=0;i<20;i++) { float a0=i*Mathf.PI/10,a1=(i+1)*Mathf.PI/10;
                    Beam(shears,metal,new Vector3(-.1f+Mathf.Cos(a0)*.048f,0,z+Mathf.Sin(a0)*.030f),new Vector3(-.1f+Mathf.Cos(a1)*.048f,0,z+Mathf.Sin(a1)*.030f),.010f); }
                Beam(shears,metal,new Vector3(-.06f,0,z),Vector3.zero,.015f);
                // The ±.003 Y offsets stack the two .006-thick blades on top of each other instead
                // of letting them share one plane.
                Part(shears,"TaperedBlade",Blade(),metal,new Vector3(0,side*.003f,0),Vector3.one,Quaternion.Euler(0,side*12,0));
            }
            Part(shears,"PivotRivet",Cylinder(),metal,new Vector3(0,.009f,0),new Vector3(.025f,.016f,.025f),Quaternion.identity);
        }
        /// <summary>
        /// A flat triangular prism .006 thick, with a .036-wide base at X -.018 narrowing to a
        /// point at X .2. The index list gives the top, the bottom and three side walls.
        /// </summary>
        private static Mesh Blade() { var mesh=new Mesh();
            mesh.vertices=new[]{new Vector3(-.018f,.003f,-.018f),new Vector3(-.018f,.003f,.018f),new Vector3(.200f,.003f,0),new Vector3(-.018f,-.003f,-.018f),new Vector3(-.018f,-.003f,.018f),new Vector3(.200f,-.003f,0)};
            mesh.uv=new[]{Vector2.zero,Vector2.up,Vector2.right,Vector2.zero,Vector2.up,Vector2.right};
            mesh.triangles=new[]{0,1,2,3,5,4,0,3,4,0,4,1,1,4,5,1,5,2,2,5,3,2,3,0}; mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh; }
        /// <summary>
        /// A leather patch facing -Z with a ring of stitches. Its outline is a .17 square with .02
        /// chamfered corners.
        /// </summary>
        private static void BlankBoxPatch(GameObject root, Vector3 center)
        {
            var patch = Child(root, "BlankStitchedPatch"); patch.transform.localPosition = center;
            var outline = new[]{new Vector2(-.065f,-.085f),new Vector2(.065f,-.085f),new Vector2(.085f,-.065f),
                new Vector2(.085f,.065f),new Vector2(.065f,.085f),new Vector2(-.065f,.085f),new Vector2(-.085f,.065f),new Vector2(-.085f,-.065f)};
            // Vertex 0 is the centre, and outline points follow as 1 to 8. UVs map the ±.085
            // outline onto 0..1.
            var v=new List<Vector3>{new Vector3(0,0,-.002f)}; var uv=new List<Vector2>{new Vector2(.5f,.5f)}; var t=new List<int>();
            foreach (var p in outline) { v.Add(new Vector3(p.x,p.y,-.002f)); uv.Add(new Vector2(p.x/.17f+.5f,p.y/.17f+.5f)); }
            // Fan triangles from the centre; (i + 1) % 8 + 1 wraps the last edge back to vertex 1.
            for (int i=0;i<outline.Length;i++) t.AddRange(new []{0,(i+1)%outline.Length+1,i+1});
            Part(patch,"BlankLeatherFace",LeatherMesh(v,uv,t),LeatherSurface(new Color(.42f,.23f,.105f),73),Vector3.zero,Vector3.one,Quaternion.identity);
            var thread = Surface(new Color(.76f,.63f,.4f));
            for (int i=0;i<outline.Length;i++)
            {
                // Running stitches around the perimeter, a little inset.
                var a=outline[i]*.84f; var b=outline[(i+1)%outline.Length]*.84f;
                // Stitch count per edge is its length divided by .019, at least 1. A long edge is
                // .13 * .84 ≈ .109, giving 6 stitches; a chamfer is .028 * .84 ≈ .024, giving 1.
                int penetrations=Mathf.Max(1,Mathf.RoundToInt(Vector2.Distance(a,b)/.019f));
                // Each stitch covers fractions .18 to .65 of its step, leaving a gap before the
                // next. At Z -.005 it sits in front of the leather at -.002.
                for (int j=0;j<penetrations;j++) { Vector2 s=Vector2.Lerp(a,b,(j+.18f)/penetrations), e=Vector2.Lerp(a,b,(j+.65f)/penetrations);
                    Beam(patch,thread,new Vector3(s.x,s.y,-.005f),new Vector3(e.x,e.y,-.005f),.0035f); }
            }
        }
        /// <summary>
        /// An open-bottomed box with .035-thick walls, centred at center. The lid lies on the
        /// walls' top edge and is .05 longer and .04 deeper than the span between the wall centres.
        /// </summary>
        private static void StorageBox(GameObject root, Vector3 center, Vector3 size)
        {
            var box = Child(root, "SupplyBox"); box.transform.localPosition = center;
            foreach (float d in new[] {-1f,1f})
            {
                Part(box,"FrontBack",beam,wood,new Vector3(0f,0f,d*size.z*.5f),new Vector3(.035f,size.y,size.x),Quaternion.Euler(0f,90f,0f));
                Part(box,"Side",beam,wood,new Vector3(d*size.x*.5f,0f,0f),new Vector3(.035f,size.y,size.z),Quaternion.identity);
            }
            Part(box,"Lid",beam,wood,new Vector3(0f,size.y*.5f,0f),new Vector3(size.z+.04f,.035f,size.x+.05f),Quaternion.Euler(0f,90f,0f));
        }
        /// <summary>
        /// Stretches the unit beam between two points. It is centred at their midpoint, its Z
        /// length equals their distance, and LookRotation turns +Z toward b. This relies on
        /// Normalize having put the beam's length on +Z.
        /// </summary>
        private static void Beam(GameObject root, Material mat, Vector3 a, Vector3 b, float width)
        {
            Part(root, "Timber", beam, mat, (a + b) * .5f, new Vector3(width,width, Vector3.Distance(a,b)),Quaternion.LookRotation(b-a));
        }
        /// <summary>
        /// A ring of 16 thread beams, PI/8 apart so they close a full circle. It lies flat in XZ,
        /// or in XY when upright, and draws with the static thread, so Build must have set it.
        /// </summary>
        private static void Loop(GameObject root, Vector3 center, float radius, bool upright)
        {
            for (int i = 0; i < 16; i++)
            {
                float a0 = i * Mathf.PI / 8, a1 = (i + 1) * Mathf.PI / 8;
                var p0 = upright ? new Vector3(Mathf.Cos(a0) * radius, Mathf.Sin(a0) * radius, 0) : new Vector3(Mathf.Cos(a0) * radius, 0, Mathf.Sin(a0) * radius);
                var p1 = upright ? new Vector3(Mathf.Cos(a1) * radius, Mathf.Sin(a1) * radius, 0) : new Vector3(Mathf.Cos(a1) * radius, 0, Mathf.Sin(a1) * radius);
                Beam(root, thread, center + p0, center + p1, .012f);
            }
        }
        /// <summary>
        /// Fits the source mesh into a unit cube. Vertices are moved into the prefab root's space
        /// and bounded, and the longest side (ties go to X, then Y) is rotated onto +Z. Each vertex
        /// is centred and divided by the size on each axis before rotating, so a beam 2 by .2 by .2
        /// along X ends within ±.5 on every axis, with its length along Z.
        /// </summary>
        private static Mesh Normalize(GameObject source, MeshFilter filter) {
            var mesh = UnityEngine.Object.Instantiate(filter.sharedMesh); var v = mesh.vertices;
            var matrix = source.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            var bounds = new Bounds(matrix.MultiplyPoint3x4(v[0]), Vector3.zero);
            for (int i = 0; i < v.Length; i++) { v[i] = matrix.MultiplyPoint3x4(v[i]); bounds.Encapsulate(v[i]); }
            var size = bounds.size; int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            var alignment = Quaternion.FromToRotation(axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward, Vector3.forward);
            for (int i = 0; i < v.Length; i++) { Vector3 p = v[i] - bounds.center; v[i] = alignment * new Vector3(p.x / size.x, p.y / size.y, p.z / size.z); }
            mesh.vertices = v; mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }
        private static Mesh Quad() {
            var m = new Mesh(); m.vertices = new[] { new Vector3(-.5f,0,-.5f), new Vector3(-.5f,0,.5f), new Vector3(.5f,0,.5f), new Vector3(.5f,0,-.5f) };
            m.uv = new[] { new Vector2(0,0), new Vector2(0,1), new Vector2(1,1), new Vector2(1,0) }; m.triangles = new[] { 0,1,2,0,2,3 };
            m.RecalculateNormals(); m.RecalculateBounds(); return m;
        }
        /// <summary>
        /// A flat scalloped disc in XZ: 24 rim points, at radius .5 on every third and .44
        /// otherwise, plus a centre. All 25 vertices are duplicated so the second fan, wound the
        /// other way, gets its own normals instead of averaging to zero with the first.
        /// </summary>
        private static Mesh HideMesh()
        {
            var m = new Mesh(); var v = new List<Vector3> { Vector3.zero }; var uv = new List<Vector2> { new Vector2(.5f,.5f) }; var t = new List<int>();
            for (int i = 0; i < 24; i++) { float a = i * Mathf.PI / 12, r = i % 3 == 0 ? .5f : .44f;
                Vector3 perimeter = new Vector3(Mathf.Cos(a)*r,0,Mathf.Sin(a)*r); v.Add(perimeter); uv.Add(new Vector2(perimeter.x+.5f,perimeter.z+.5f)); }
            v.AddRange(v.ToArray()); uv.AddRange(uv.ToArray());
            // Indices 0 to 24 form one side and 25 to 49 the copy; (i + 1) % 24 + 1 wraps the last
            // rim edge back to the first rim point.
            for (int i = 0; i < 24; i++) { t.Add(0); t.Add((i+1)%24+1); t.Add(i+1); t.Add(25); t.Add(25+i+1); t.Add(25+(i+1)%24+1); }
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(t, 0); m.RecalculateNormals(); m.RecalculateBounds(); return m;
        }

        /// <summary>
        /// Eight-sided cylinder of unit diameter and height, centred on the origin with its axis on
        /// Y. Each side quad and each cap triangle has its own vertices, so the sides stay
        /// flat-shaded. Only the +Y end is capped.
        /// </summary>
        private static Mesh Cylinder()
        {
            var m = new Mesh(); var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int i = 0; i < 8; i++) { float a0 = i * Mathf.PI/4, a1 = (i+1)*Mathf.PI/4; int b = v.Count;
                v.Add(new Vector3(Mathf.Cos(a0)*.5f,-.5f,Mathf.Sin(a0)*.5f)); v.Add(new Vector3(Mathf.Cos(a0)*.5f,.5f,Mathf.Sin(a0)*.5f)); v.Add(new Vector3(Mathf.Cos(a1)*.5f,.5f,Mathf.Sin(a1)*.5f)); v.Add(new Vector3(Mathf.Cos(a1)*.5f,-.5f,Mathf.Sin(a1)*.5f));
                uv.Add(Vector2.zero); uv.Add(Vector2.up); uv.Add(Vector2.one); uv.Add(Vector2.right); t.AddRange(new[]{b,b+1,b+2,b,b+2,b+3});
                b=v.Count; v.Add(new Vector3(0,.5f,0)); v.Add(new Vector3(Mathf.Cos(a0)*.5f,.5f,Mathf.Sin(a0)*.5f)); v.Add(new Vector3(Mathf.Cos(a1)*.5f,.5f,Mathf.Sin(a1)*.5f)); uv.Add(Vector2.zero); uv.Add(Vector2.right); uv.Add(Vector2.up); t.AddRange(new[]{b,b+2,b+1}); }
            m.SetVertices(v); m.SetUVs(0,uv); m.SetTriangles(t,0); m.RecalculateNormals(); m.RecalculateBounds(); return m;
        }
        /// <summary>
        /// Copies every mesh from a prefab and fits the whole set into a box of the given size,
        /// centred at pos under a new child, optionally bending it. All pieces share one bounds, so
        /// their layout relative to each other is kept.
        /// </summary>
        private static GameObject Item(GameObject parent, string prefab, string name, Vector3 pos, Vector3 size, bool uniform = false,
            bool drape = false, Vector3 rotation = default, bool fold = false, Color? shade = null)
        {
            var source = PrefabManager.Instance.GetPrefab(prefab);
            // Pieces without a renderer or mesh are skipped; the others are cloned, so the
            // prefab's own meshes are not changed.
            var filters = source.GetComponentsInChildren<MeshFilter>(true);
            var merged = new List<Tuple<Mesh,Material[]>>(); Bounds bounds = default; bool first = true;
            foreach (var filter in filters)
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                if (!renderer || !filter.sharedMesh) continue;
                var mesh = UnityEngine.Object.Instantiate(filter.sharedMesh); var vertices = mesh.vertices;
                // The matrix bakes each piece's transform into the prefab root's space. The first
                // vertex seeds the bounds and every later vertex widens it.
                var matrix = source.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                for (int i = 0; i < vertices.Length; i++)
                {
                    vertices[i] = matrix.MultiplyPoint3x4(vertices[i]);
                    if (first) { bounds = new Bounds(vertices[i], Vector3.zero); first = false; }
                    else bounds.Encapsulate(vertices[i]);
                }
                mesh.vertices = vertices; merged.Add(Tuple.Create(mesh, renderer.sharedMaterials));
            }
            // The rotation applies to the child, after the vertices are fitted, so size is
            // measured before rotating.
            var child = Child(parent, name); child.transform.localPosition = pos; child.transform.localRotation = Quaternion.Euler(rotation);
            foreach (var item in merged)
            {
                var mesh = item.Item1;
                // Drape and fold bend the mesh, so it is subdivided first to give the curve enough
                // vertices.
                if (drape || fold) SubdivideHide(mesh);
                var vertices = mesh.vertices; var extents = bounds.size;
                for (int i = 0; i < vertices.Length; i++)
                {
                    var p = vertices[i] - bounds.center;
                    // uniform scales by the smallest of the three size/extent ratios, so the item
                    // keeps its proportions and fits inside size; otherwise each axis is stretched
                    // to size. Extents (.4, .1, .4) and size (.2, .25, .2) give ratios .5, 2.5 and
                    // .5, so uniform scaling by .5 yields (.2, .05, .2). The .001 floor avoids
                    // dividing by zero on flat pieces.
                    var q = uniform ? p * Mathf.Min(size.x / Mathf.Max(.001f, extents.x), Mathf.Min(size.y / Mathf.Max(.001f, extents.y), size.z / Mathf.Max(.001f, extents.z)))
                        : new Vector3(p.x / Mathf.Max(.001f, extents.x) * size.x, p.y / Mathf.Max(.001f, extents.y) * size.y, p.z / Mathf.Max(.001f, extents.z) * size.z);
                    // Drape works in the parent's Z, pos.z + q.z: points beyond Z -.44 wrap over
                    // an edge of radius .14 and then hang down. arc caps at .2199115, which is .14
                    // * PI/2, so angle stops at a quarter turn. For DrapedHide (pos.z -.3), the
                    // end at q.z -.825 has drop .685, giving q.z ≈ -.28 and q.y ≈ -.14 - .465 =
                    // -.605 for y near 0.
                    if (drape) { float drop = -.44f-(pos.z+q.z); if (drop>0){ float arc=Mathf.Min(drop,.2199115f), angle=arc/.14f, y=q.y; q.z=-.44f-pos.z-(.14f+y)*Mathf.Sin(angle); q.y=y*Mathf.Cos(angle)-.14f*(1-Mathf.Cos(angle))-Mathf.Max(0,drop-arc); } }
                    // Fold bends each half of Z over a curve of radius .065, then straight down
                    // past a quarter turn.
                    if (fold) { float radius = .065f, magnitude=Mathf.Abs(q.z),sign=Mathf.Sign(q.z), angle=Mathf.Min(magnitude/radius,Mathf.PI*.5f), y=q.y; q.z=sign*(radius+y)*Mathf.Sin(angle); q.y=(radius+y)*Mathf.Cos(angle)-Mathf.Max(0,magnitude-radius*Mathf.PI*.5f); }
                    vertices[i] = q;
                }
                // DoubleSided needs the normals just computed, and tangents are recalculated after
                // it so the back copy gets them too.
                mesh.vertices = vertices; mesh.RecalculateNormals(); mesh.RecalculateBounds(); if (drape || fold) DoubleSided(mesh); mesh.RecalculateTangents();
                var piece = Child(child, "HideOrTool"); piece.AddComponent<MeshFilter>().sharedMesh = mesh;
                // With shade, each material is copied and tinted. Without it, the prefab's own
                // materials are shared, so Combine can merge them with other items that use the
                // same ones.
                piece.AddComponent<MeshRenderer>().sharedMaterials = shade.HasValue ? item.Item2.Select(m => Tint(m,shade.Value)).ToArray() : item.Item2;
            }
            return child;
        }

        /// <summary>
        /// Moves group vertically so its lowest vertex, measured in its parent's space, lies at
        /// surface, and returns the new height of its top. A group spanning Y 1.10 to 1.30 with
        /// surface 1.052 moves down .048 and returns 1.252. With no vertices it stays put and
        /// returns surface. The group must have a parent.
        /// </summary>
        private static float RestOn(GameObject group, float surface)
        {
            float lower=float.PositiveInfinity,upper=float.NegativeInfinity;
            foreach (var filter in group.GetComponentsInChildren<MeshFilter>(true))
            { var matrix=group.transform.parent.worldToLocalMatrix*filter.transform.localToWorldMatrix;
                foreach (var p in filter.sharedMesh.vertices) { float y=matrix.MultiplyPoint3x4(p).y; lower=Mathf.Min(lower,y); upper=Mathf.Max(upper,y); } }
            if (float.IsInfinity(lower)) return surface;
            var position=group.transform.localPosition; position.y += surface-lower; group.transform.localPosition=position;
            return surface+upper-lower;
        }

        /// <summary>
        /// Three passes each split every triangle into four at its edge midpoints, so one triangle
        /// becomes 64, with UVs and vertex colours interpolated. Midpoints are added per triangle
        /// rather than shared with neighbours, so each pass adds three vertices per triangle.
        /// Normals are not updated here; callers recalculate them.
        /// </summary>
        private static void SubdivideHide(Mesh mesh) {
            for (int pass = 0; pass < 3; pass++) {
                // Missing colours and UVs are padded with white and zero so the index lookups
                // below stay in range.
                var v = new List<Vector3>(mesh.vertices); var uv = new List<Vector2>(mesh.uv); var col = new List<Color>(mesh.colors);
                while (col.Count < v.Count) col.Add(Color.white);
                while (uv.Count < v.Count) uv.Add(Vector2.zero);
                var newSub = new List<int[]>();
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    var oldT = mesh.GetTriangles(sub); var newT = new List<int>();
                    for (int i = 0; i < oldT.Length; i += 3)
                    {
                        int a = oldT[i], b = oldT[i+1], c = oldT[i+2], ab = v.Count, bc = ab + 1, ca = ab + 2;
                        v.Add((v[a] + v[b]) * .5f); v.Add((v[b] + v[c]) * .5f); v.Add((v[c] + v[a]) * .5f);
                        uv.Add((uv[a] + uv[b]) * .5f); uv.Add((uv[b] + uv[c]) * .5f); uv.Add((uv[c] + uv[a]) * .5f);
                        col.Add(Color.Lerp(col[a], col[b], .5f)); col.Add(Color.Lerp(col[b], col[c], .5f)); col.Add(Color.Lerp(col[c], col[a], .5f));
                        // The three corner triangles keep the original winding, and the fourth
                        // joins the three midpoints.
                        newT.AddRange(new[]{a,ab,ca, ab,b,bc, ca,bc,c, ab,bc,ca});
                    }
                    newSub.Add(newT.ToArray());
                }
                mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetColors(col);
                for (int sub = 0; sub < newSub.Count; sub++) mesh.SetTriangles(newSub[sub], sub);
            }
        }

        /// <summary>
        /// Appends a mirrored copy of every vertex with negated normals, and of every triangle with
        /// its second and third index swapped, so the surface renders from both sides. It reads the
        /// existing normals, so they must be computed first. Vertex count doubles.
        /// </summary>
        private static void DoubleSided(Mesh mesh) {
            var v = mesh.vertices; var uv = mesh.uv; var n = mesh.normals; var col = mesh.colors;
            int count = v.Length;
            // Meshes without per-vertex colours get white, so the colour array matches the doubled
            // vertex count.
            if (col.Length != count) col = Enumerable.Repeat(Color.white, count).ToArray();
            mesh.vertices = v.Concat(v).ToArray(); mesh.uv = uv.Concat(uv).ToArray();
            mesh.normals = n.Concat(n.Select(normal => -normal)).ToArray(); mesh.colors = col.Concat(col).ToArray();
            for (int sub = 0; sub < mesh.subMeshCount; sub++) {
                var original = mesh.GetTriangles(sub); var both = new List<int>(original);
                for (int i = 0; i < original.Length; i += 3) both.AddRange(new[]{original[i] + count, original[i+2] + count, original[i+1] + count});
                mesh.SetTriangles(both, sub);
            }
            mesh.RecalculateBounds();
        }
        /// <summary>
        /// Merges every mesh under root into one child per material, then strips the original
        /// filters and renderers, leaving the part GameObjects as empty transforms. Grouping is by
        /// material instance, so each material made by Tint, Surface or LeatherSurface gets its own
        /// merged mesh.
        /// </summary>
        private static void Combine(GameObject root) {
            var batches = new Dictionary<Material, List<CombineInstance>>();
            var filters = root.GetComponentsInChildren<MeshFilter>(true);
            foreach (var filter in filters) {
                var renderer = filter.GetComponent<MeshRenderer>();
                if (!renderer) continue;
                // Each submesh is paired with the material at the same index; submeshes or
                // materials beyond the shorter list are left out.
                for (int sub = 0; sub < filter.sharedMesh.subMeshCount && sub < renderer.sharedMaterials.Length; sub++)
                {
                    var material = renderer.sharedMaterials[sub];
                    if (!batches.ContainsKey(material)) batches[material] = new List<CombineInstance>();
                    batches[material].Add(new CombineInstance { mesh = filter.sharedMesh, subMeshIndex = sub,
                        transform = root.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix });
                }
            }
            foreach (var batch in batches)
            {
                // mergeSubMeshes true gives one submesh per batch, matching the single material of
                // the new part.
                var mesh = new Mesh(); mesh.CombineMeshes(batch.Value.ToArray(), true, true);
                Part(root, "Combined", mesh, batch.Key, Vector3.zero, Vector3.one, Quaternion.identity);
            }
            // filters was read before the Combined parts were added, so only the originals are
            // destroyed. DestroyImmediate removes them at once rather than at the end of the
            // frame.
            foreach (var filter in filters) { UnityEngine.Object.DestroyImmediate(filter.GetComponent<MeshRenderer>()); UnityEngine.Object.DestroyImmediate(filter); }
        }
    }
}
