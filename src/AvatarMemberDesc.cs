namespace PribeZa;

/// <summary>
/// One room member for the webview's avatar overlay, serialized to the CueFace side.
/// FigureUrl is the VRoid figure (here: descriptor) the robot opens and puppets; IconUrl the
/// optional minimized badge the outer mirror paints in the frame's free strip. IsSelf marks
/// this client's own robot (metering, local gating) - everyone gets one. ConnName is the
/// member's transport InstanceName: the key that joins an overlay member to the membership
/// listing the master dancer picks a solo dance target from. Strings may be null - encoded as
/// JSON null and flattened to empty by the JS side.
/// </summary>
internal readonly record struct AvatarMemberDesc(
    string? UserId,
    string? Name,
    string? ConnName,
    bool IsSelf,
    string? FigureUrl,
    string? IconUrl);
