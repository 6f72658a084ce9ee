/*
 * Holds the co-op settings as plain classes of public fields with their defaults, grouped by area,
 * with SharedSettings bundling the rules and layout groups. ConfigJson writes and reads these
 * classes field by field, so each field name is also its key in the settings file and each nested
 * class is a nested JSON object. A file only needs the keys it changes, since fields absent from
 * the text keep what the object already holds, which for a new object are the defaults set here.
 */
using System;
using UnityEngine;

namespace CloverPitCoop
{
    [Serializable]
    internal class Placement
    {
        /// <summary>
        /// In the file, a Placement reads as {"position": {"x": 0, "y": 0, "z": 0}, "yaw": 0,
        /// "scale": 1}, with the Vector3 written as its three components.
        /// </summary>
        public Vector3 position = Vector3.zero;
        public float yaw = 0f;
        public float scale = 1f;

        /// <summary>
        /// This parameterless constructor lets ConfigJson create a Placement through
        /// Activator.CreateInstance when a placement field is null.
        /// </summary>
        public Placement() { }
        public Placement(Vector3 p, float y, float s = 1f) { position = p; yaw = y; scale = s; }
    }

    [Serializable]
    internal class GeneralSettings
    {
        public bool enabled = true;
        public bool rebuildGameMeshes = true;
    }

    [Serializable]
    internal class RulesSettings
    {
        /// <summary>
        /// Int fields like this one take only whole numbers from the file; ConfigJson refuses a
        /// value such as 2.5 with a FormatException.
        /// </summary>
        public int startingResourcesMultiplier = 2;
        public int vanillaStartingDeposit = 30;
        public int debtMultiplier = 2;
        public bool clientUsesHostDebt = true;
        public bool scaleMemoryCardGrants = true;
        public bool interestsGrowPaysForBoth = true;
        public bool atmShowsCombinedRounds = true;
        public bool waitForPartnerRoundsBeforeDying = true;
        public bool holdDeathForPartnerLastChance = true;
        public bool loseTogether = true;
        public bool holdDeadlineWhilePartnerSpins = true;
        public bool sharedSkeleton = true;
        public bool lockEquippedLimbs = true;
        public bool shareHostMemoryCard = true;
        public bool doorNeedsBothKeys = true;
        public bool doorNeedsBothClicks = true;
        public bool forceDisableDlc = true;
    }

    [Serializable]
    internal class SyncSettings
    {
        public float statusPerSecond = 30f;
        public float stationPerSecond = 24f;
        public float screenFramesPerSecond = 16f;
        public int screenMaxSize = 512;
        public int screenJpegQuality = 70;
        public float charmCheckSeconds = 0.25f;
        public float charmResendSeconds = 3f;
        public float partnerTimeoutSeconds = 15f;
        public bool requireSameModVersion = true;
        public bool syncColors = true;
        public bool syncSprites = true;
        public bool syncLights = true;
        public bool syncParticles = true;
        public bool syncMaterials = true;
        public bool syncSounds = true;
        public float partnerSoundVolume = 0.7f;
        public float partnerSoundDistance = 20f;
        public int maxSoundsPerSecond = 25;
        public bool mutePartnerMachineWhilePlaying = true;
        public bool partnerHalfIsSolid = true;
        public bool rebuildPartnerScreen = true;
    }

    [Serializable]
    internal class AvatarSettings
    {
        public float skullYaw = 0f;
        public bool show = true;
        public string style = "capsule";
        public float skullSize = 0.6f;
        public float armLength = 1f;
        public float legLength = 1f;
        /// <summary>
        /// Colors appear in the file as objects with r, g, b and a keys. A key left out keeps its
        /// value, while a null is refused because Color is a value type.
        /// </summary>
        public Color boneColor = new Color(0.86f, 0.80f, 0.68f, 1f);
        public Color color = new Color(0.55f, 0.75f, 0.45f, 1f);
        public Color strapColor = new Color(0.33f, 0.22f, 0.12f, 1f);
        public Color metalColor = new Color(0.58f, 0.60f, 0.57f, 1f);
        public Color darkColor = new Color(0.16f, 0.15f, 0.14f, 1f);
        public Color visorColor = new Color(0.05f, 0.08f, 0.09f, 1f);
        public Color skinColor = new Color(0.62f, 0.55f, 0.47f, 1f);
        public Color eyeColor = new Color(0.08f, 0.08f, 0.08f, 1f);
        public float smoothing = 12f;
        public bool showName = true;
        public float nameSize = 0.05f;
        public Color nameColor = Color.white;
    }

    [Serializable]
    internal class UiSettings
    {
        /// <summary>
        /// Key names are kept as text, so the file shows them as strings such as "F6".
        /// </summary>
        public string menuKey = "F6";
        public bool showStatus = true;
        public float toastSeconds = 6f;
        public int maxToasts = 4;
        public int toastFontSize = 26;
    }

    [Serializable]
    internal class ConnectionSettings
    {
        public string directJoinAddress = "127.0.0.1";
        public int directPort = 27777;
        /// <summary>
        /// A null in the file sets this field to null rather than to empty text, because strings
        /// are reference types.
        /// </summary>
        public string directPassword = "";
        public bool steamLobbyFriendsOnly = true;
    }

    [Serializable]
    internal class LayoutSettings
    {
        /// <summary>
        /// Each default is built with the three-argument constructor. A file that gives only "yaw"
        /// for one of these keeps the position and scale set here, because ConfigJson fills the
        /// existing Placement in place.
        /// </summary>
        public Placement atm = new Placement(new Vector3(4.0f, 4.0f, 6.7f), -90f, 1f);
        public Placement deadlineMonitor = new Placement(new Vector3(4.10f, 7.39f, 6.95f), -90f, 1f);
        public Placement patternsPoster = new Placement(new Vector3(-3.98f, 6.25f, 3.15f), 180f, 0.75f);
        public Placement symbolsPoster = new Placement(new Vector3(-3.98f, 6.25f, 5.6f), 0f, 0.75f);
        public Placement ticketMachine = new Placement(new Vector3(4.6f, 4.48f, -6.95f), 90f, 1f);
        public Placement deadlineBonusScreen = new Placement(new Vector3(3.2f, 4.9f, -6.9f), 90f, 1f);
        public Placement rewardBox = new Placement(new Vector3(2.6f, 6.6f, -6.95f), 90f, 1f);
        public Placement securityCamera = new Placement(new Vector3(4.0f, 9.4f, -6.95f), 90f, 1f);
        public Placement goldenToiletSticker = new Placement(new Vector3(3.0f, 4.0f, -6.96f), 90f, 1f);
        public Placement wc = new Placement(new Vector3(3f, 0f, -6f), 0f, 1f);
        public float wcSeamGap = 0.3f;
        public bool hideMagazineStand = true;
        public bool hideSurgeryMachine = true;
    }

    [Serializable]
    internal class DebugSettings
    {
        public bool dumpRoomOnLoad = false;
        public string dumpKey = "F8";
        public string reapplyKey = "F7";
    }

    // Everything that must match between both halves. The host sends
    // its rules and layout when a client joins, and the client uses
    // them for the whole session.
    [Serializable]
    internal class SharedSettings
    {
        /// <summary>
        /// When JSON is read into these groups through ConfigJson.Overwrite, the instances are
        /// filled in place rather than replaced, so a key the text leaves out keeps the value
        /// already held.
        /// </summary>
        public RulesSettings rules = new RulesSettings();
        public LayoutSettings layout = new LayoutSettings();
    }
}
