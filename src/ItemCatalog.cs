/*
 * Builds three items at runtime from code alone: two shop supplies, oil and fuse, and a spent
 * apparatus that is sellable scrap. Register must run before the static fields or ApplyPrices are
 * used. It builds each item through Create and gives the two supplies terminal text. It then
 * registers them with LethalLib as shop items at their configured costs, while the spent item is
 * registered only as a plain item. Create assembles a networked grabbable prefab from primitive
 * parts, a scan node and a generated icon.
 */
using UnityEngine;
using Unity.Netcode.Samples;

namespace ShipMaintenance
{
    internal static class ItemCatalog
    {
        internal static Item Oil, Fuse, Spent;
        internal static void Register()
        {
            // The ids are fixed. The two flags pick scrap status, colors, sizes and shape, and
            // spent is tested before fuse in every choice.
            Oil = Create("Maintenance oil", 77100, false, false); Fuse = Create("Maintenance fuse", 77101, false, true); Spent = Create("Spent apparatus", 77102, true, false);
            var oilNode = ScriptableObject.CreateInstance<TerminalNode>(); oilNode.displayText = "Refills the separate oil fill port on the rear ship wall. Hold this can and hold E at the oil port while landed. Engine repair panels need no consumables. Consumed only when service finishes.\n\n";
            var fuseNode = ScriptableObject.CreateInstance<TerminalNode>(); fuseNode.displayText = "Replacement fuse for the roof electrical panel. Hold this fuse and hold E at the rooftop service panel. Consumed only when service finishes.\n\n";
            LethalLib.Modules.Items.RegisterShopItem(Oil, null, null, oilNode, Plugin.OilCost.Value);
            LethalLib.Modules.Items.RegisterShopItem(Fuse, null, null, fuseNode, Plugin.FuseCost.Value);
            LethalLib.Modules.Items.RegisterItem(Spent);
        }
        static Item Create(string name, int id, bool spent, bool fuse)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            // The asset name drops spaces, e.g. "Maintenance oil" becomes "Maintenanceoil". That
            // name also forms the prefab name "ShipMaintenance_Maintenanceoil".
            item.name = name.Replace(" ", ""); item.itemName = name; item.itemId = id; item.requiresBattery = false; item.isScrap = spent;
            item.canBeGrabbedBeforeGameStart = true; item.disallowUtilitySlot = true;
            item.weight = spent ? 1.15f : 1.02f; item.toolTips = System.Array.Empty<string>();
            item.grabAnim = ""; item.grabAnimationTime = .3f; item.useAnim = item.pocketAnim = item.throwAnim = "";
            item.grabSFX = item.dropSFX = item.pocketSFX = item.throwSFX = Visuals.HandlingClip();
            item.restingRotation = Vector3.zero; item.positionOffset = new Vector3(.05f, .02f, .04f); item.rotationOffset = Vector3.zero;
            item.verticalOffset = spent ? .22f : .15f; item.minValue = 0; item.maxValue = 1000000; item.highestSalePercentage = 100;
            item.meshVariants = System.Array.Empty<Mesh>(); item.materialVariants = System.Array.Empty<Material>(); item.clinkAudios = System.Array.Empty<AudioClip>();
            // Each supply's worth starts as its configured cost; spent scrap starts at 0.
            item.creditsWorth = spent ? 0 : fuse ? Plugin.FuseCost.Value : Plugin.OilCost.Value;
            var prefab = LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab("ShipMaintenance_" + item.name);
            prefab.AddComponent<RuntimeItem>(); prefab.layer = 6; prefab.tag = "PhysicsProp";
            prefab.AddComponent<ClientNetworkTransform>();
            var body = prefab.AddComponent<Rigidbody>(); body.isKinematic = true; body.useGravity = false;
            prefab.AddComponent<NetworkRigidbodyModifiable>().kinematicOnOwner = true;
            var collider = prefab.AddComponent<BoxCollider>(); collider.size = spent ? new Vector3(.52f, .5f, .3f) : new Vector3(.23f, .3f, .17f);
            var source = prefab.AddComponent<AudioSource>(); source.playOnAwake = false; source.spatialBlend = 1;
            // The prop is tied to this item and to the kinematic body, and can be picked up by
            // players and enemies.
            var prop = prefab.AddComponent<PhysicsProp>(); prop.itemProperties = item; prop.grabbable = true; prop.grabbableToEnemies = true; prop.propBody = body; prop.isInFactory = false; prop.insertedBattery = new Battery(false, 1f);
            var paint = Visuals.Paint(name + " paint", spent ? new Color(.28f, .3f, .25f) : fuse ? new Color(.65f, .12f, .08f) : new Color(.83f, .59f, .12f));
            var dark = Visuals.Paint(name + " dark", new Color(.04f, .045f, .04f)); var metal = Visuals.Paint(name + " metal", new Color(.58f, .57f, .49f));
            // The visible body is 90% of the collider, e.g. 0.207 x 0.27 x 0.153 for a supply. Its
            // renderer becomes the prop's main renderer.
            var core = Visuals.Part(prefab.transform, "Body", Vector3.zero, collider.size * .9f, paint, PrimitiveType.Cube); prop.mainObjectRenderer = core.GetComponent<MeshRenderer>();
            // Spent items get five strips 0.08 apart, from y -0.18 up to 0.14, plus a dark core.
            // Fuses get two contacts at y -0.14 and 0.14, and oil gets a spout and a stripe.
            if (spent) { for (int i = 0; i < 5; i++) Visuals.Part(prefab.transform, "Spent coil", new Vector3(0, -.18f + i * .08f, -.18f), new Vector3(.45f, .022f, .03f), metal, PrimitiveType.Cube); Visuals.Part(prefab.transform, "Dead core", new Vector3(0, .06f, -.19f), new Vector3(.08f, .28f, .06f), dark, PrimitiveType.Cube); }
            else if (fuse) { for (int i = -1; i <= 1; i += 2) Visuals.Part(prefab.transform, "Fuse contact", new Vector3(0, i * .14f, 0), new Vector3(.21f, .06f, .15f), metal, PrimitiveType.Cube); }
            else { Visuals.Part(prefab.transform, "Spout", new Vector3(.06f, .2f, 0), new Vector3(.05f, .17f, .05f), metal, PrimitiveType.Cube); Visuals.Part(prefab.transform, "Oil stripe", new Vector3(0, 0, -.082f), new Vector3(.17f, .045f, .015f), dark, PrimitiveType.Cube); }
            var scan = new GameObject("ScanNode"); scan.transform.SetParent(prefab.transform, false); scan.layer = 22;
            var scanCollider = scan.AddComponent<BoxCollider>(); scanCollider.size = collider.size;
            // The scan box matches the collider. Spent items use node type 2 and a selling hint,
            // supplies use type 0, and all are scannable up to 13 units.
            var props = scan.AddComponent<ScanNodeProperties>(); props.headerText = name; props.subText = spent ? "Depleted - sell for scrap" : "Maintenance supply"; props.nodeType = spent ? 2 : 0; props.minRange = 0; props.maxRange = 13;
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false); var pixels = new Color[32 * 32];
            // The icon is a filled 16 by 23 pixel rectangle, covering x 8 to 23 and y 4 to 26, in
            // red, gray or yellow. The rest of the image is transparent. At 32 pixels per unit the
            // sprite is one unit wide.
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++) pixels[y * 32 + x] = (x >= 8 && x < 24 && y >= 4 && y < 27) ? (fuse ? Color.red : spent ? Color.gray : Color.yellow) : Color.clear;
            texture.SetPixels(pixels); texture.Apply(); item.itemIcon = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(.5f, .5f), 32); item.spawnPrefab = prefab;
            return item;
        }
        /// <summary>
        /// Sets both supplies' worth and copies it into the matching LethalLib shop listings, found
        /// by item reference. Oil and Fuse are null until Register has run.
        /// </summary>
        internal static void ApplyPrices(int oil, int fuse)
        {
            Oil.creditsWorth = oil; Fuse.creditsWorth = fuse;
            foreach (var listing in LethalLib.Modules.Items.shopItems) if (listing.item == Oil || listing.item == Fuse) listing.price = listing.item.creditsWorth;
        }
    }
}
