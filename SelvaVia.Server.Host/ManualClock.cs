using SelvaVia.Framework;

namespace SelvaVia.Server.Host {

    /// <summary>
    /// Host 服务端时钟实现。实现框架层 ITimer 契约，不看 System.Threading，
    /// 由 Host 主循环在每个 tick 把真实时间推进给它（Advance）。
    ///
    /// 内核侧的 TickClock（SelvaVia.Framework/Core/Infrastructure）是确定性回放用的离散时钟，
    /// 由回放驱动器推进；本类是服务端真实循环用的自主时钟。两者同聚合不同语境，各自服务
    /// 它们的实现方。
    /// </summary>
    public sealed class ManualClock : ITimer
    {
        /// <summary>
        /// Starts at 0 per instance; each room gets its own clock, so Now is seconds since that
        /// room was created.
        /// </summary>
        public float Now { get; private set; }

        /// <summary>主循环每个 tick 用真实 dt 推进。</summary>
        public void Advance(float dt) { Now += dt; }
    }
}
