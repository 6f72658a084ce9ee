/*
 * Holds the partner's last reported status in plain fields. LastStatusTime starts at -999, so a
 * partner that has never reported looks long overdue to any timeout check.
 */
using UnityEngine;

namespace CloverPitCoop
{
    internal class PartnerState
    {
        public string Name = "Partner";
        public string ModVersion = "";
        public bool InRun, HasDlc, ReadyToDie;
        public int RoundsLeft, Phase;
        public long DebtIndex;
        public System.Numerics.BigInteger Debt;
        public bool HasDoorKey;
        public Vector3 CamPos;
        public Quaternion CamRot = Quaternion.identity;
        public float LastStatusTime = -999f;
    }
}
