/*
 * Abstracts how a concrete Artefact is opened, leaving the mechanism to implementations.
 */
namespace JetBrains.Profiler.ProfilingSessions.Sessions;

public interface IArtefactOpener
{
  void Open(Artefact artefact);
}
