/*
 * The first byte of every message: which kind it is, and so who reads the rest.
 */
namespace CloverPitCoop.Net;

internal enum MsgType : byte
{
    Hello,
    Status,
    EconomyDelta,
    EconomySnapshot,
    GameOver,
    SkeletonPiece,
    MemoryCard,
    Charms,
    Card,
    ScreenFrame,
    StationState,
    StationRequest,
    ScreenSymbols,
    ScreenEffect,
    RunState,
    PhoneHistory,
    DoorReady,
    Sound,
    Kick,
    JoinDenied,
    Settings,
}
