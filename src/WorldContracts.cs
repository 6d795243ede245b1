namespace PribeZa {
    // World interfaces.

    internal interface IPerWindowPin {
        /// <summary>
        /// The tooltip text depends only on the flag passed in.
        /// </summary>
        string PinToolTip(bool pinned);
    }

    internal interface IWorldLocomotionEnvironment {
        double GroundLift(double x, double z);
        WorldLocomotionSweep Sweep(WorldPoint from, WorldPoint to, double radius, double stepUp);
        WorldRect ClampAvatar(WorldRect rect);
    }

    internal interface IWorldStackedObject {
        /// <summary>
        /// IsVisible has only a getter here, while order, lock, group, rotation and flip can all be
        /// set through this interface.
        /// </summary>
        int ZOrder { get; set; }
        bool IsVisible { get; }
        bool IsLocked { get; set; }
        string GroupId { get; set; }
        double Rotation { get; set; }
        WorldFlip Flip { get; set; }
    }

    internal interface IYouTubeNameStyle {
        YouTubeChatLayout Layout { get; set; }
        bool ShowIcons { get; set; }
        bool ShowNames { get; set; }
        int NameScale { get; set; }
        WorldColor NameColor { get; set; }
    }
}
