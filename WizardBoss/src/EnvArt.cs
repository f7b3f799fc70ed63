/*
 * Loads the fight's sprite art into three sheets, checks every loaded texture's size against a
 * fixed table, and builds the named clips and per-state clip maps from those sheets. Build must
 * run before anything else here is read: the sheet and clip fields stay null until it fills them,
 * so the frame pickers would throw on a null sheet. Each table row picks its sheet by SheetId, and
 * rows marked Unused are never loaded. After Build, the frame pickers read the built sheets, and
 * BrazierActionTime reads the same table.
 */
using System.Collections.Generic;
using BossKit;
using UnityEngine;

namespace WizardBoss
{
    /// <summary>
    /// Art table, state clips and the frame picker. Strips run left to right
    /// as frame 0..n; grids (VaelRim_*) are row-major.
    /// </summary>
    internal static class EnvArt
    {
        /// <summary>
        /// Filled by Build. Rim is built with the environment material like Env, and Fx uses the
        /// effects material when one is passed.
        /// </summary>
        public static KitArt.Sheet Env, Rim, Fx;
        public static exSpriteAnimClip CircleKindle, CircleLit, CircleShatter,
                                       RuneSpark, LandingRune, RimShard,
                                       BacklashFlash, GargoyleWakeL, GargoyleWakeR,
                                       StoneFlecks, DustFall;
        /// <summary>
        /// Each map is keyed by the state names in KitArt.TrapStates. In the two gargoyle maps, the
        /// action clip also carries an attack event and the spit sound.
        /// </summary>
        public static Dictionary<string, exSpriteAnimClip> BrazierStates, OrreryStates,
                                                           GargoyleRStates, GargoyleLStates;

        /// <summary>
        /// Unused rows stay in the table, but Build skips them, so their textures are neither
        /// loaded nor size-checked.
        /// </summary>
        internal enum SheetId { Env, Rim, Fx, Unused }
        internal struct Entry
        {
            public string File;
            public int W, H, Frames;  // frames = width/W (row-y: also height/H)
            public int Cols, Rows;    // 0 = strip
            public SheetId Sheet;
        }

        /// <summary>
        /// Strip row: one row of frames, so Cols and Rows stay 0, and Build expects the texture to
        /// be W*frames wide and H high.
        /// </summary>
        static Entry S(string file, int w, int h, int frames, SheetId sheet)
        {
            return new Entry { File = file, W = w, H = h, Frames = frames, Sheet = sheet };
        }
        /// <summary>
        /// Grid row: the frame count is cols*rows, and Build expects W*cols by H*rows. For example,
        /// VaelRim_open at 64x40 with 24 by 3 must be 1536x120.
        /// </summary>
        static Entry G(string file, int w, int h, int cols, int rows, SheetId sheet)
        {
            return new Entry { File = file, W = w, H = h, Frames = cols * rows, Cols = cols, Rows = rows, Sheet = sheet };
        }

        /// <summary>
        /// Sizes here must match the PNGs exactly or Build throws. For example, VaelCircle_kindle
        /// at 64x40 with 8 frames must be 512x40.
        /// </summary>
        internal static readonly Entry[] Table = new Entry[] {
            S("VaelFloor", 280, 125, 1, SheetId.Env),       S("VaelBackWall", 280, 51, 1, SheetId.Env),
            S("VaelCircle_dark", 64, 40, 1, SheetId.Env),   S("VaelCircle_kindle", 64, 40, 8, SheetId.Env),
            S("VaelCircle_lit", 64, 40, 4, SheetId.Env),    S("VaelCircle_shatter", 64, 40, 5, SheetId.Env),
            S("VaelCircle_broken", 64, 40, 1, SheetId.Env),
            G("VaelRim_dark", 64, 40, 24, 1, SheetId.Unused), G("VaelRim_lit", 64, 40, 24, 1, SheetId.Rim),
            G("VaelRim_bright", 64, 40, 24, 1, SheetId.Rim),  G("VaelRim_flash", 64, 40, 24, 1, SheetId.Rim),
            G("VaelRim_open", 64, 40, 24, 3, SheetId.Rim),    G("VaelRim_danger", 64, 40, 24, 2, SheetId.Rim),
            S("VaelRimSmall", 8, 3, 6, SheetId.Unused),     S("VaelBracket", 5, 9, 2, SheetId.Env),
            S("VaelChevron", 7, 5, 2, SheetId.Unused),      S("VaelChevron8", 7, 7, 16, SheetId.Env),
            S("VaelRuneSpark", 7, 7, 4, SheetId.Env),       S("VaelLandingRune", 24, 14, 6, SheetId.Env),
            S("VaelRimShard", 5, 5, 4, SheetId.Env),        S("VaelBacklashFlash", 88, 56, 4, SheetId.Env),
            S("VaelBrazier_inactive", 24, 44, 6, SheetId.Env),   S("VaelBrazier_activate", 24, 44, 3, SheetId.Env),
            S("VaelBrazier_active", 24, 44, 4, SheetId.Env),     S("VaelBrazier_action", 24, 44, 6, SheetId.Env),
            S("VaelBrazier_deactivate", 24, 44, 3, SheetId.Env), S("VaelBrazier_greyedOut", 24, 44, 1, SheetId.Env),
            S("VaelOrrery_inactive", 40, 44, 6, SheetId.Env),   S("VaelOrrery_activate", 40, 44, 3, SheetId.Env),
            S("VaelOrrery_active", 40, 44, 4, SheetId.Env),     S("VaelOrrery_action", 40, 44, 6, SheetId.Env),
            S("VaelOrrery_deactivate", 40, 44, 3, SheetId.Env), S("VaelOrrery_greyedOut", 40, 44, 1, SheetId.Env),
            S("VaelGargoyleR_inactive", 32, 40, 6, SheetId.Env),   S("VaelGargoyleR_activate", 32, 40, 3, SheetId.Env),
            S("VaelGargoyleR_active", 32, 40, 4, SheetId.Env),     S("VaelGargoyleR_action", 32, 40, 6, SheetId.Env),
            S("VaelGargoyleR_deactivate", 32, 40, 3, SheetId.Env), S("VaelGargoyleR_greyedOut", 32, 40, 1, SheetId.Env),
            S("VaelGargoyleL_inactive", 32, 40, 6, SheetId.Env),   S("VaelGargoyleL_activate", 32, 40, 3, SheetId.Env),
            S("VaelGargoyleL_active", 32, 40, 4, SheetId.Env),     S("VaelGargoyleL_action", 32, 40, 6, SheetId.Env),
            S("VaelGargoyleL_deactivate", 32, 40, 3, SheetId.Env), S("VaelGargoyleL_greyedOut", 32, 40, 1, SheetId.Env),
            S("VaelOrreryRing", 40, 44, 12, SheetId.Env),       S("VaelOrreryRingBrass", 40, 44, 12, SheetId.Env),
            S("VaelGargoyleWakeR", 32, 40, 6, SheetId.Env), S("VaelGargoyleWakeL", 32, 40, 6, SheetId.Env),
            S("VaelBolt", 54, 30, 11, SheetId.Fx),          S("VaelBoltParticle", 54, 30, 8, SheetId.Fx),
            S("VaelMote", 54, 30, 11, SheetId.Fx),          S("VaelMoteParticle", 54, 30, 8, SheetId.Unused),
            S("VaelMoteFlare", 54, 30, 11, SheetId.Fx),     S("VaelStoneBolt", 27, 15, 18, SheetId.Fx),
            S("VaelStoneBoltParticle", 27, 15, 7, SheetId.Fx),
            S("VaelStoneFlecks", 20, 36, 4, SheetId.Env),   S("VaelDustFall", 20, 36, 6, SheetId.Env),
        };

        /// <summary>Frames per second of the six trap states, for the
        /// stations and for the gargoyles.</summary>
        public static readonly float[] StationFps = new float[] { 4f, 8f, 6f, 10f, 8f, 6f };
        /// <summary>
        /// Both arrays follow the order of KitArt.TrapStates: GargoyleClips reads GargoyleFps[i]
        /// beside TrapStates[i], so GargoyleFps needs at least that many entries. BrazierActionTime
        /// reads StationFps[3] as the action rate.
        /// </summary>
        public static readonly float[] GargoyleFps = new float[] { 4f, 8f, 6f, 12f, 8f, 6f };
        /// <summary>The time in the gargoyle's action clip at which its attack
        /// event and its spit sound fire together.</summary>
        public const float GargoyleAttackAt = 0.1f;

        /// <summary>
        /// The sheets are replaced before the loop. A size mismatch therefore throws
        /// FormatException with the three new sheets unbuilt and no clip field reassigned.
        /// </summary>
        public static void Build(BossContext ctx, Material envMaterial, Material fxMaterial, AudioCue spitCue)
        {
            Env = new KitArt.Sheet("VaelEnv");
            Rim = new KitArt.Sheet("VaelRim");
            Fx = new KitArt.Sheet("VaelFx");
            // Grids are loaded here too, only for the size check. AddGrid then takes the asset
            // store and the key rather than this texture.
            foreach (Entry e in Table)
            {
                if (e.Sheet == SheetId.Unused) continue;
                KitArt.Sheet s = e.Sheet == SheetId.Env ? Env : (e.Sheet == SheetId.Rim ? Rim : Fx);
                string key = "VaelEnv." + e.File + ".png";
                Texture2D tex = ctx.Assets.Png(key);
                int wantW = e.Cols > 0 ? e.W * e.Cols : e.W * e.Frames;
                int wantH = e.Rows > 0 ? e.H * e.Rows : e.H;
                if (tex.width != wantW || tex.height != wantH)
                    throw new System.FormatException(key + " is " + tex.width + "x" + tex.height
                        + ", the table expects " + wantW + "x" + wantH);
                if (e.Cols > 0) s.AddGrid(e.File, ctx.Assets, key, e.Cols, e.Rows);
                else s.AddStrip(e.File, tex, e.Frames);
            }
            Env.Build(envMaterial);
            Rim.Build(envMaterial);
            Fx.Build(fxMaterial != null ? fxMaterial : envMaterial);
            // Rates are frames per second. CircleKindle's 8 frames at 8 fps play once over one
            // second, while Loop clips keep repeating.
            CircleKindle = Env.Clip("VaelCircle_kindle", "VaelCircle_kindle", 8f, WrapMode.Once);
            CircleLit = Env.Clip("VaelCircle_lit", "VaelCircle_lit", 6f, WrapMode.Loop);
            CircleShatter = Env.Clip("VaelCircle_shatter", "VaelCircle_shatter", 10f, WrapMode.Once);
            RuneSpark = Env.Clip("VaelRuneSpark", "VaelRuneSpark", 10f, WrapMode.Loop);
            LandingRune = Env.Clip("VaelLandingRune", "VaelLandingRune", 8.5f, WrapMode.Once);
            RimShard = Env.Clip("VaelRimShard", "VaelRimShard", 12f, WrapMode.Loop);
            BacklashFlash = Env.Clip("VaelBacklashFlash", "VaelBacklashFlash", 12f, WrapMode.Once);
            GargoyleWakeL = Env.Clip("VaelGargoyleWakeL", "VaelGargoyleWakeL", 8f, WrapMode.Once);
            GargoyleWakeR = Env.Clip("VaelGargoyleWakeR", "VaelGargoyleWakeR", 8f, WrapMode.Once);
            StoneFlecks = Env.Clip("VaelStoneFlecks", "VaelStoneFlecks", 8f, WrapMode.Loop);
            DustFall = Env.Clip("VaelDustFall", "VaelDustFall", 10f, WrapMode.Once);
            BrazierStates = KitArt.TrapStateClips(Env, "VaelBrazier", StationFps);
            OrreryStates = KitArt.TrapStateClips(Env, "VaelOrrery", StationFps);
            GargoyleRStates = GargoyleClips("VaelGargoyleR", spitCue);
            GargoyleLStates = GargoyleClips("VaelGargoyleL", spitCue);
        }

        /// <summary>
        /// Builds one clip per trap state from rows named prefix_state. Inactive and active loop;
        /// every other state plays once.
        /// </summary>
        static Dictionary<string, exSpriteAnimClip> GargoyleClips(string prefix, AudioCue spitCue)
        {
            var map = new Dictionary<string, exSpriteAnimClip>();
            for (int i = 0; i < KitArt.TrapStates.Length; i++)
            {
                string key = KitArt.TrapStates[i];
                bool loop = key == "inactive" || key == "active";
                // Other states pass a null event list. The action clip's two events share
                // GargoyleAttackAt, and at 12 fps 0.1 s falls in its second frame (0.1 * 12 =
                // 1.2).
                var events = key != "action" ? null : new List<exSpriteAnimClip.EventInfo>
                {
                    KitArt.Event(GargoyleAttackAt, "AnimAttack", 0),
                    KitArt.Sound(GargoyleAttackAt, spitCue),
                };
                // Assigned by key, so a repeated state name in TrapStates would keep only its last
                // clip.
                map[key] = Env.Clip(prefix + "_" + key, prefix + "_" + key,
                                    GargoyleFps[i],
                                    loop ? WrapMode.Loop : WrapMode.Once, events);
            }
            return map;
        }

        // ---- frame picks ----
        public static int RimFrame(string key, int k, int row) { int[] f = Rim.Frames(key); return f[Mathf.Clamp(row * 24 + k, 0, f.Length - 1)]; }
        /// <summary>
        /// An out-of-range frame clamps to the first or last frame instead of throwing; frame 9 on
        /// the 6-frame VaelBrazier_action gives its last frame. RimFrame above does the same after
        /// flattening row*24+k, so row 1, k 5 on a one-row, 24-frame rim key clamps to index 23.
        /// </summary>
        public static int EnvFrame(string key, int frame) { int[] f = Env.Frames(key); return f[Mathf.Clamp(frame, 0, f.Length - 1)]; }
        public static int FrameCount(KitArt.Sheet sheet, string key) { return sheet.Frames(key).Length; }
        /// <summary>The brazier action clip's length, taken from the table.</summary>
        public static float BrazierActionTime
        {
            get
            {
                // The duration is frames over the action rate: 6 frames at StationFps[3] = 10
                // gives 0.6 s, the same value returned when the row is not found.
                foreach (Entry e in Table)
                    if (e.File == "VaelBrazier_action") return e.Frames / StationFps[3];
                return 0.6f;
            }
        }
    }
}
