/*
 * Contract for loading, saving and clearing a persisted PortalSession.
 */
using Qualarex.Core.Models;

namespace Qualarex.Core.Http;

public interface ISessionStore
{
    PortalSession? Load();

    void Save(PortalSession session);

    void Clear();
}
