/*
 * Supplies what the scene builders share: fixed layer indices and masks built from them, blank
 * white sprites, sprite renderers, hitbox and shuriken prefab templates, silent audio cues and
 * keyboard input actions. The object builders create fresh objects on each call, so two callers
 * never share a sprite, cue or action.
 */
using TopDown.Audio;
using TopDown.Combat;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;

namespace Host
{
    /// <summary>The scenes' assets: blank placeholder sprites and sounds, layers, and the input bindings.</summary>
    public static class Placeholders
    {
        /// <summary>
        /// These layer indices are used both to place objects and to build masks; NameLayers gives
        /// each one its name, and the masks in Player and Enemies pair attackers with their targets
        /// through them.
        /// </summary>
        public const int PlayerLayer = 3;
        public const int EnemyLayer = 6;
        public const int PlayerAttackLayer = 7;
        public const int EnemyAttackLayer = 8;
        public const int EnemyProjectileLayer = 9;
        public const int ObstacleLayer = 10;
        public const int PickupLayer = 11;
        public const int GrassLayer = 12;

        public static LayerMask Mask(params int[] layers)
        {
            // ORs one bit per layer: Mask(EnemyLayer, GrassLayer) is 64 | 4096 = 4160, Mask() with
            // no layers is 0, and repeating a layer changes nothing; the int converts implicitly
            // to LayerMask.
            int mask = 0;
            foreach (int layer in layers) mask |= 1 << layer;
            return mask;
        }

        public static void NameLayers()
        {
            LayerMask.SetLayerName(PlayerLayer, "Player");
            LayerMask.SetLayerName(EnemyLayer, "Enemy");
            LayerMask.SetLayerName(PlayerAttackLayer, "PlayerAttack");
            LayerMask.SetLayerName(EnemyAttackLayer, "EnemyAttack");
            LayerMask.SetLayerName(EnemyProjectileLayer, "EnemyProjectile");
            LayerMask.SetLayerName(ObstacleLayer, "Obstacle");
            LayerMask.SetLayerName(PickupLayer, "Pickup");
            LayerMask.SetLayerName(GrassLayer, "Grass");
        }

        /// <summary>A blank (white) square sprite of 32 pixels per unit.</summary>
        public static Sprite BlankSprite(string name, int pixels = 32)
        {
            // The pixels argument sets the texture's size while pixels per unit stays at 32, so 32
            // pixels make a one-unit square, 16 make half a unit and 8 a quarter.
            Texture2D texture = new Texture2D(pixels, pixels) { name = name };
            Color[] white = new Color[pixels * pixels];
            for (int i = 0; i < white.Length; i++) white[i] = Color.white;
            texture.SetPixels(white);
            texture.Apply();
            // The pivot at (0.5, 0.5) centres the sprite on its transform.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, pixels, pixels), new Vector2(0.5f, 0.5f), 32f);
            sprite.name = name;
            return sprite;
        }

        /// <summary>
        /// Always uses the default 32-pixel blank, so each such sprite is one unit square;
        /// sortingOrder is what separates layers such as bodies at 10, effects at 12 and shurikens
        /// at 15.
        /// </summary>
        public static SpriteRenderer AddSprite(GameObject go, string name, int sortingOrder = 0)
        {
            SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
            renderer.sprite = BlankSprite(name);
            renderer.sortingOrder = sortingOrder;
            return renderer;
        }

        /// <summary>An attack's prefab template: a kinematic body with a trigger box on the attack's layer.</summary>
        public static GameObject HitboxPrefab(string name, int layer, Vector2 size, Vector2 offset = default)
        {
            // Makes a trigger box with a kinematic body; offset defaults to zero, which centres
            // the box on the prefab.
            GameObject prefab = Engine.CreatePrefab(name);
            prefab.layer = layer;
            BoxCollider2D box = prefab.AddComponent<BoxCollider2D>();
            box.size = size;
            box.offset = offset;
            box.isTrigger = true;
            prefab.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
            return prefab;
        }

        /// <summary>A shuriken's prefab template: a kinematic body, a small trigger circle and a sprite.</summary>
        public static ShurikenProjectile ShurikenPrefab(string name, int layer)
        {
            // A trigger circle of radius 0.15; the caller supplies the layer and sets the hit
            // layers on the returned component afterwards.
            GameObject prefab = Engine.CreatePrefab(name);
            prefab.layer = layer;
            prefab.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
            CircleCollider2D circle = prefab.AddComponent<CircleCollider2D>();
            circle.radius = 0.15f;
            circle.isTrigger = true;
            AddSprite(prefab, name, 15);
            return prefab.AddComponent<ShurikenProjectile>();
        }

        /// <summary>An audio cue with one silent placeholder clip.</summary>
        public static AudioCue Cue(string name)
        {
            AudioCue cue = ScriptableObject.CreateInstance<AudioCue>();
            cue.name = name;
            // 4410 samples at 44100 Hz in one channel is a tenth of a second of silence, and the
            // cue's clips array holds just that one clip.
            return cue.Set("clips", new[] { AudioClip.Create(name, 4410, 1, 44100, false) });
        }

        public static InputActionReference Button(string name, string key)
        {
            // Binds the button to the keyboard key named in the path, so the key j becomes the
            // path <Keyboard>/j.
            InputAction action = new InputAction(name, InputActionType.Button, "<Keyboard>/" + key);
            return InputActionReference.Create(action);
        }

        public static InputActionReference Stick(string name, string up, string down, string left, string right)
        {
            InputAction action = new InputAction(name, InputActionType.Value);
            // The four keys form a 2D vector composite in up, down, left, right order, as when
            // Player passes w, s, a, d for movement.
            action.AddVector2Composite("<Keyboard>/" + up, "<Keyboard>/" + down, "<Keyboard>/" + left, "<Keyboard>/" + right);
            return InputActionReference.Create(action);
        }
    }
}
