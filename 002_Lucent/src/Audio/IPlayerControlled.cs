/*
 * Declares three parameterless callbacks, one for each transport state: playing, paused and
 * stopped.
 */
namespace Lucent.Audio;

public interface IPlayerControlled
{
    void Playing();
    void Paused();
    void Stopped();
}
