// Imported by Cards/DeadOrAlive.cs and Cards/DeathAndDecay.cs; nothing is declared in it yet.
namespace LanroRex.Core { }
