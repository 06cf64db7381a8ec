using System.Linq;
using QuaviVex.Core;
using TMPro;
using UnityEngine;

namespace QuaviVex.Presentation
{
    /// <summary>
    /// A card in the world, seen from afar: a miniature of the thing it is, with the
    /// name, the kind and the face value around it.
    /// </summary>
    [RequireComponent(typeof(BoxCollider))]
    public class CardView : MonoBehaviour
    {
        /// <summary>What a card is for, and so what colour it is.</summary>
        public enum Role { Attack, Defense, Heal, Draw, Weapon }

        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        static readonly Color AttackColor = new Color(0.62f, 0.12f, 0.09f);
        static readonly Color DefenseColor = new Color(0.14f, 0.32f, 0.55f);
        static readonly Color HealColor = new Color(0.17f, 0.45f, 0.2f);
        static readonly Color DrawColor = new Color(0.62f, 0.44f, 0.1f);
        static readonly Color WeaponColor = new Color(0.30f, 0.28f, 0.26f);
        static readonly Color LabelSleeved = new Color(0.55f, 0.80f, 1f);
        static readonly Color LabelColor = new Color(0.80f, 0.74f, 0.66f);
        static readonly Color LabelPlayable = new Color(1f, 0.80f, 0.32f);
        static readonly Color DetailColor = new Color(0.96f, 0.92f, 0.84f);

        /// <summary>What a card is for, decided by what it does.</summary>
        public static Role RoleOf(CardDef def)
        {
            // Any effect not listed here is a Draw card.
            switch (def.Effect)
            {
                case CardEffect.Shot:
                case CardEffect.Duel:
                    return Role.Attack;
                case CardEffect.Barrel:
                case CardEffect.Dodge:
                case CardEffect.Jail:
                    return Role.Defense;
                case CardEffect.Beer:
                case CardEffect.Saloon:
                case CardEffect.GeneralStore:
                    return Role.Heal;
                case CardEffect.Weapon:
                    return Role.Weapon;
                default:
                    return Role.Draw;
            }
        }

        public static Color RoleColor(Role role)
        {
            switch (role)
            {
                case Role.Attack: return AttackColor;
                case Role.Defense: return DefenseColor;
                case Role.Heal: return HealColor;
                case Role.Draw: return DrawColor;
                // The default covers Weapon.
                default: return WeaponColor;
            }
        }

        /// <summary>"ATTACK · LAID OUT" -- what the card is a card <i>for</i> and how it gets played.</summary>
        public static string KindText(CardDef def)
        {
            // A weapon shows only "WEAPON", without the play label.
            return RoleOf(def) == Role.Weapon ? "WEAPON" : $"{RoleLabel(RoleOf(def))} · {KindLabel(def.Color)}";
        }

        static string RoleLabel(Role role)
        {
            switch (role)
            {
                case Role.Attack: return "ATTACK";
                case Role.Defense: return "DEFENSE";
                case Role.Heal: return "HEALING";
                case Role.Draw: return "DRAW";
                default: return "WEAPON";
            }
        }

        [Header("Parts")]
        [SerializeField] Renderer bandRenderer;
        [SerializeField] Renderer artRenderer;
        [SerializeField] CardArtLibrary artLibrary;
        [SerializeField] GameObject highlight;
        [SerializeField] TextMeshPro nameText, kindText, speedText, costText, effectText, priceText;

        [Header("Card colors")]
        [SerializeField] Color brownColor = new Color(0.50f, 0.25f, 0.12f);
        [SerializeField] Color blueColor = new Color(0.18f, 0.30f, 0.48f);
        [SerializeField] Color weaponColor = new Color(0.28f, 0.27f, 0.26f);
        [SerializeField] Color redSuitColor = new Color(0.70f, 0.10f, 0.08f);

        [Header("Miniatures (cards are shown as objects)")]
        [SerializeField] CardPropLibrary propLibrary;
        [Tooltip("Largest dimension of a miniature at card scale 1 (metres).")]
        [SerializeField] float propSize = 0.15f;
        [SerializeField] float hiddenPropSize = 0.10f;

        [Header("Motion")]
        [SerializeField] float moveSharpness = 12f;
        Renderer frameRenderer;
        MaterialPropertyBlock frameBlock;

        /// <summary>The card itself, or null for a card shown only as its back.</summary>
        public CardInstance Card { get; private set; }

        Renderer[] cardRenderers;
        // Every text the player is meant to read, one size per field, shared by all cards
        // and fitted once to the widest string each field ever shows.
        static float uniformName, uniformEffect, uniformKind;
        Transform propPivot;
        string propKey;
        float propHalfHeight;
        bool detail;

        MaterialPropertyBlock block;
        MaterialPropertyBlock artBlock;
        BoxCollider box;
        Vector3 targetPosition;
        Quaternion targetRotation = Quaternion.identity;
        float targetScale = 1f;
        bool destroyOnArrive;

        bool inHotbar, lieFlat;
        Quaternion flatTilt = Quaternion.identity;
        float flatHalfHeight;
        bool sleeved;
        Vector3 nameHome, nameHomeScale = Vector3.one;
        Quaternion nameHomeRotation;
        bool nameHomeKnown;
        bool highlighted;

        void Awake()
        {
            box = GetComponent<BoxCollider>();
            if (nameText != null)
            {
                nameHome = nameText.transform.localPosition;
                nameHomeRotation = nameText.transform.localRotation;
                nameHomeScale = nameText.transform.localScale;
                nameHomeKnown = true;
            }
            targetPosition = transform.position;
            targetRotation = transform.rotation;
            // Only x is read, so the card's scale is taken as uniform.
            targetScale = transform.localScale.x;
            SetHighlight(false);
            Transform body = transform.Find("Body");
            // Without a "Body" child, the frame is not tinted.
            if (body != null) frameRenderer = body.GetComponent<Renderer>();
            // Every renderer of the card itself, the glow's excepted, so they can be
            // hidden while a miniature stands in for the card.
            var list = new System.Collections.Generic.List<Renderer>();
            // Inactive children are included, so parts switched off now are still hidden and shown
            // later.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(includeInactive: true))
            {
                // The glow's renderers are left out, so RefreshTexts never switches them.
                if (highlight != null && r.transform.IsChildOf(highlight.transform)) continue;
                list.Add(r);
            }
            cardRenderers = list.ToArray();
        }

        /// <summary>The card's own object -- the miniature of the saloon, of the Volcanic, whatever it is.</summary>
        void ApplyProp(CardDef def)
        {
            if (propLibrary == null) return;
            GameObject src = null;
            Vector3 euler = Vector3.zero;
            float want = propSize;
            string key = null;
            bool standsUp = false;
            if (def == null)                                  // turned face down -- still an object
            {
                src = propLibrary.HiddenPrefab; euler = propLibrary.HiddenEuler;
                want = hiddenPropSize; key = "?";
            }
            else if (propLibrary.TryGet(def.Id, out var e))
            {
                src = e.prefab; euler = e.euler;
                // A size of zero or less counts as 1.
                want = propSize * (e.size > 0f ? e.size : 1f); key = def.Id;
                standsUp = e.standsUp;
            }
            // A card with an entry but no prefab gets a null key, so it counts as having no
            // miniature.
            if (src == null) key = null;                       // no miniature -- the 2D card stands in for this one
            // Same key as last time, and either no miniature or the old one still alive: keep it
            // rather than destroy and rebuild it, and only refresh the texts. The back uses the
            // key "?", so rebinding face down keeps the back miniature.
            if (key == propKey && (key == null || propPivot != null)) { RefreshTexts(); return; }
            propKey = key;
            if (propPivot != null) Destroy(propPivot.gameObject);
            propPivot = null;
            if (src != null)
            {
                // Made at the origin with its final turn, so the bounds below are measured in the
                // same frame the pivot uses below.
                GameObject obj = Instantiate(src, Vector3.zero, Quaternion.Euler(euler));
                foreach (Collider col in obj.GetComponentsInChildren<Collider>(true)) Destroy(col);
                Renderer[] rs = obj.GetComponentsInChildren<Renderer>();
                // With no renderers, a 0.1 cube is assumed, so f becomes want / 0.1.
                Bounds b = rs.Length > 0 ? rs[0].bounds : new Bounds(Vector3.zero, Vector3.one * 0.1f);
                foreach (Renderer r in rs) b.Encapsulate(r.bounds);
                // Scales the miniature so its largest side equals want. For example, want 0.15 and
                // a largest side of 0.6 gives f = 0.25. The Max guard keeps an empty bounds from
                // dividing by zero.
                float f = want / Mathf.Max(0.0001f, Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)));
                propHalfHeight = b.extents.y * f;
                Vector3 ext = b.extents * f;                   // how big it is from each side
                // Lying flat, it rests on its thinnest side, unless it is meant to stand up.
                if (standsUp || ext.y <= ext.x && ext.y <= ext.z)
                {
                    flatTilt = Quaternion.identity; flatHalfHeight = ext.y;
                }
                else if (ext.x <= ext.z)
                {
                    // A turn about z brings x to the vertical, so the half-height becomes ext.x.
                    // In the next branch, a turn about x does the same for z.
                    flatTilt = Quaternion.Euler(0f, 0f, 90f); flatHalfHeight = ext.x;
                }
                else
                {
                    flatTilt = Quaternion.Euler(90f, 0f, 0f); flatHalfHeight = ext.z;
                }
                propPivot = new GameObject("Miniature").transform;
                propPivot.SetParent(transform, false);
                obj.transform.SetParent(propPivot, false);
                obj.transform.localRotation = Quaternion.Euler(euler);
                obj.transform.localScale = Vector3.one * f;
                // Shifts the scaled centre onto the pivot, so the pivot sits at the miniature's
                // middle.
                obj.transform.localPosition = -b.center * f;
                // Places the miniature and the name at once instead of waiting for this frame's
                // LateUpdate.
                LateUpdate();
            }
            RefreshTexts();
        }

        /// <summary>The card is name + object; the words around it are the picture's, so
        /// it does not wear its own.</summary>
        void RefreshTexts()
        {
            bool mini = propPivot != null;
            foreach (Renderer r in cardRenderers)
            {
                if (r == null) continue;
                // With a miniature, only the name stays visible. It shows only for a face-up card
                // that is neither in the hotbar nor held up.
                bool show = !mini || (Card != null && !inHotbar && !detail
                    && r.gameObject == nameText.gameObject);
                // Without a miniature, the art renderer keeps the state Bind gave it, shown only
                // if art was found.
                if (r == artRenderer && !mini) continue;
                r.enabled = show;
            }
            // Without a miniature, the name returns to its place on the card, undoing what
            // LateUpdate moved.
            if (!mini) { RestoreName(); return; }
            // The glow sits behind the card, which is hidden now, so it goes too.
            if (highlight != null && highlight.activeSelf) highlight.SetActive(false);
            nameText.color = sleeved ? LabelSleeved : (highlighted ? LabelPlayable : LabelColor);
            // Away from detail, the name is drawn at 72% of the shared size.
            nameText.fontSize = uniformName * (detail ? 1f : 0.72f);
            effectText.color = DetailColor;
        }

        /// <summary>Lays the miniature on its flattest side.</summary>
        public void SetLyingFlat(bool on) => lieFlat = on;

        public void SetInHotbar(bool on)
        {
            // A card shown only as its back never counts as in the hotbar.
            on &= Card != null;
            if (inHotbar == on) return;
            inHotbar = on;
            RefreshTexts();
        }

        /// <summary>Where the picture is, when it is not where the card body is.</summary>
        public Vector3 VisualCenter =>
            propPivot != null ? propPivot.position : transform.position;

        /// <summary>
        /// Zero when there is no miniature.
        /// </summary>
        public float VisualHeight =>
            propPivot != null ? propHalfHeight * 2f * transform.lossyScale.x : 0f;

        /// <summary>Sleeve: the rules are spoken, the face is not looked at.</summary>
        public void SetSleeved(bool on)
        {
            if (sleeved == on) return;
            sleeved = on;
            if (Card != null) nameText.text = on ? Loc.F("(sleeve) {0}", Loc.T(Card.Def.Name)) : Loc.T(Card.Def.Name);
            RefreshTexts();
        }

        /// <summary>Held up to be read, the object standing up and turning.</summary>
        public void SetDetail(bool on)
        {
            if (detail == on) return;
            detail = on;
            RefreshTexts();
        }

        void LateUpdate()
        {
            // The miniature turns to face the player and stands up on the card.
            if (propPivot == null) return;
            Camera cam = Camera.main;
            Vector3 face = cam != null ? cam.transform.position - transform.position : -transform.forward;
            // Flattened so the miniature only turns about the vertical.
            face.y = 0f;
            // With the camera straight above, face is zero and LookRotation has no direction to
            // use.
            if (face.sqrMagnitude < 1e-6f) face = Vector3.forward;
            Quaternion rot = Quaternion.LookRotation(face.normalized, Vector3.up);
            if (detail)
            {
                // While held up, it swings back and forth about the vertical.
                rot = Quaternion.AngleAxis(Mathf.Sin(Time.unscaledTime * 1.5f) * 35f, Vector3.up) * rot;
            }
            bool flat = lieFlat && !detail;
            if (flat) rot *= flatTilt;
            float half = flat ? flatHalfHeight : propHalfHeight;
            // Stand it ON the card, not around its middle.
            float lift = half * transform.lossyScale.x * Mathf.Abs(Vector3.Dot(transform.forward, Vector3.up));
            propPivot.SetPositionAndRotation(transform.position + Vector3.up * lift, rot);
            // The name stands on the miniature's head, so the two read as one thing.
            if (nameText != null && Camera.main != null)
            {
                // The name sits 1.1 half-heights above the pivot plus 1.2 cm.
                Vector3 head = propPivot.position + Vector3.up * (half * transform.lossyScale.x * 1.1f + 0.012f);
                nameText.transform.SetPositionAndRotation(
                    head, Quaternion.LookRotation(head - Camera.main.transform.position, Vector3.up));
                // RestoreName puts back the home scale.
                nameText.transform.localScale = nameHomeScale * 1.5f;
            }
        }

        void RestoreName()
        {
            if (!nameHomeKnown || nameText == null) return;
            nameText.transform.localPosition = nameHome;
            nameText.transform.localRotation = nameHomeRotation;
            nameText.transform.localScale = nameHomeScale;
        }

        /// <summary>One size for ALL the cards, worked out once from the widest text any
        /// card in the catalogue carries, so no card wears its own size.</summary>
        void EnsureUniformSizes()
        {
            // Static, so the first card bound measures with its own fields for every card after
            // it.
            if (uniformName > 0f) return;
            uniformName = Fit(nameText, CardCatalog.Default.Select(d => d.Name));
            uniformEffect = Fit(effectText, CardCatalog.Default.Select(d => d.Text), wrap: true);
            // Kind is fitted to these labels only.
            uniformKind = Fit(kindText, new[]
                { "DEFENSE · LAID OUT", "ATTACK · LAID OUT", "HEALING · USE", "WEAPON" });
        }

        /// <summary>The largest size at which every one of <paramref name="texts"/> fits
        /// this field.</summary>
        static float Fit(TextMeshPro field, System.Collections.Generic.IEnumerable<string> texts, bool wrap = false)
        {
            Rect rect = field.rectTransform.rect;
            // Starts from the auto-size maximum when one is set, otherwise from the current size.
            float size = field.fontSizeMax > 0 ? field.fontSizeMax : field.fontSize;
            string all = string.Concat(texts); // add this field's characters to its atlas ahead of time
            // A dynamic atlas gets the glyphs first, so the measurements use real characters.
            if (field.font.atlasPopulationMode != AtlasPopulationMode.Static) field.font.TryAddCharacters(all, out string missing, false);
            bool auto = field.enableAutoSizing;
            TextWrappingModes mode = field.textWrappingMode;
            float was = field.fontSize;
            field.enableAutoSizing = false;
            field.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            // size carries over from text to text and only ever shrinks, so the result fits the
            // hardest text.
            foreach (string text in texts)
            {
                if (string.IsNullOrEmpty(text)) continue;
                // Shrinks 4% per try and gives up after 60 tries on one text (0.96^60 ≈ 0.086 of
                // the start size). The 0.1% slack absorbs float error at the edge.
                for (int i = 0; i < 60; i++)
                {
                    field.fontSize = size;
                    // Unwrapped text is measured on one endless line. Wrapped text is held to the
                    // field's width, so it can only grow taller.
                    Vector2 pref = field.GetPreferredValues(text, wrap ? rect.width : float.PositiveInfinity,
                                                            float.PositiveInfinity);
                    if (pref.x <= rect.width * 1.001f && pref.y <= rect.height * 1.001f) break;
                    size *= 0.96f;
                }
            }
            // Puts back the field's own settings; only the returned size is kept.
            field.enableAutoSizing = auto;
            field.textWrappingMode = mode;
            field.fontSize = was;
            return size;
        }

        static void SetFixed(TextMeshPro field, float size, bool wrap)
        {
            // Auto sizing off, so each card keeps the shared size instead of fitting itself.
            field.enableAutoSizing = false;
            field.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            field.fontSize = size;
        }

        public void Bind(CardInstance card)
        {
            Card = card;
            CardDef def = card?.Def;
            EnsureUniformSizes();
            Role role = def != null ? RoleOf(def) : Role.Draw;
            nameText.text = def != null ? Loc.T(def.Name) : "";
            kindText.text = def == null ? "" : Loc.T(KindText(def));
            speedText.text = card != null ? card.RankLabel + card.SuitSymbol : "";
            // Hearts and diamonds are red, all other suits black.
            speedText.color = card != null && (card.Suit == Suit.Hearts || card.Suit == Suit.Diamonds)
                ? redSuitColor : Color.black;
            costText.text = "";                 // the face value IS the only value a deck has
            effectText.text = def != null ? Loc.T(def.Text) : "";
            // Every field takes the size fitted to the widest string it ever shows
            // (EnsureUniformSizes).
            SetFixed(nameText, uniformName, wrap: false);
            SetFixed(effectText, uniformEffect, wrap: true);
            SetFixed(kindText, uniformKind, wrap: false);
            priceText.text = "";
            // A back-only card leaves its colours and art as they were and takes the hidden
            // miniature.
            if (def == null)
            {
                ApplyProp(null); // still a miniature -- the back of one
                return;
            }

            Color c = RoleColor(role);
            // Kind text sits 15% toward black; the frame below sits 25% toward black.
            kindText.color = Color.Lerp(c, Color.black, 0.15f);

            if (block == null) block = new MaterialPropertyBlock();
            // Reads the renderer's current block first, so values set elsewhere are kept.
            bandRenderer.GetPropertyBlock(block);
            block.SetColor(BaseColorId, c);
            bandRenderer.SetPropertyBlock(block);

            if (frameRenderer != null)
            {
                if (frameBlock == null) frameBlock = new MaterialPropertyBlock();
                frameRenderer.GetPropertyBlock(frameBlock);
                frameBlock.SetColor(BaseColorId, Color.Lerp(c, Color.black, 0.25f));
                frameRenderer.SetPropertyBlock(frameBlock);
            }

            Texture2D art = artLibrary != null ? artLibrary.Get(def.Id) : null;
            if (artRenderer != null)
            {
                artRenderer.enabled = art != null;
                if (art != null)
                {
                    if (artBlock == null) artBlock = new MaterialPropertyBlock();
                    artRenderer.GetPropertyBlock(artBlock);
                    artBlock.SetTexture(BaseMapId, art);
                    artRenderer.SetPropertyBlock(artBlock);
                }
            }
            ApplyProp(def);
        }

        /// <summary>Shown ONLY while the card is a plane, and never while it stands up as
        /// its own object.</summary>
        public void SetHighlight(bool on)
        {
            highlighted = on;
            // The glow shows only when there is no miniature. With a miniature, RefreshTexts
            // recolours the name instead.
            bool show = on && propPivot == null;
            if (highlight != null && highlight.activeSelf != show) highlight.SetActive(show);
            if (propPivot != null) RefreshTexts();
        }

        public void MoveTo(Pose pose, float scale)
        {
            targetPosition = pose.position;
            targetRotation = pose.rotation;
            targetScale = scale;
        }

        public void Snap(Pose pose, float scale)
        {
            MoveTo(pose, scale);
            // Targets are set too, so Update holds the card here instead of pulling it back.
            transform.SetPositionAndRotation(pose.position, pose.rotation);
            transform.localScale = Vector3.one * scale;
        }

        public void FlyAndDestroy(Pose pose, float scale)
        {
            MoveTo(pose, scale);
            destroyOnArrive = true;
            // A card on its way out can no longer be clicked.
            if (box != null) box.enabled = false;
            SetHighlight(false);
        }

        void Update()
        {
            // Frame-rate independent easing. At 60 fps, step = 1 − e^(−12/60) ≈ 0.18, so each
            // frame closes about 18% of the gap, and half of it closes in about 0.06 s.
            float step = 1f - Mathf.Exp(-moveSharpness * Time.deltaTime);
            transform.SetPositionAndRotation(
                Vector3.Lerp(transform.position, targetPosition, step),
                Quaternion.Slerp(transform.rotation, targetRotation, step));
            transform.localScale = Vector3.one * Mathf.Lerp(transform.localScale.x, targetScale, step);
            // 0.0004 is 2 cm squared. Only position is checked, so rotation and scale may not have
            // arrived when the card is destroyed.
            if (destroyOnArrive && (transform.position - targetPosition).sqrMagnitude < 0.0004f)
                Destroy(gameObject);
        }

        Color ColorFor(CardColor color)
        {
            switch (color)
            {
                case CardColor.Brown: return brownColor;
                case CardColor.Blue: return blueColor;
                default: return weaponColor;
            }
        }

        public static string KindLabel(CardColor color)
        {
            switch (color)
            {
                case CardColor.Brown: return "USE";
                case CardColor.Blue: return "LAID OUT";
                default: return "WEAPON";
            }
        }
    }
}
