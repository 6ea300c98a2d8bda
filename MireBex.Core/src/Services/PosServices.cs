/*
 * Builds one instance of each service over a single Database and exposes them as read-only
 * properties, so callers reach every service through one object. Construction order matters where
 * a service takes others: Settings and Promotions exist before Sales, Reports and Voids before
 * Shifts, and Settings before Setup, because those constructors receive the instances already
 * built here.
 */
using MireBex.Core.Data;

namespace MireBex.Core.Services {

    /// <summary>One container of services that share a database.</summary>
    public class PosServices {

        public PosServices( Database db ) {
            Db = db;
            Settings = new SettingsService( db );
            Users = new UserService( db );
            Categories = new CategoryService( db );
            Products = new ProductService( db );
            Inventory = new InventoryService( db );
            Members = new MemberService( db );
            HeldOrders = new HeldOrderService( db );
            Promotions = new PromotionService( db );
            // Sales gets the same Settings and Promotions instances that this container exposes.
            Sales = new SalesService( db, Settings, Promotions );
            Reports = new ReportService( db );
            Voids = new VoidService( db );
            // Shifts builds its reports through these shared Reports and Voids instances.
            Shifts = new ShiftService( db, Reports, Voids );
            Setup = new SetupService( db, Settings );
        }


        public Database Db { get; }
        public SettingsService Settings { get; }
        public UserService Users { get; }
        public CategoryService Categories { get; }
        public ProductService Products { get; }
        public InventoryService Inventory { get; }
        public MemberService Members { get; }
        public HeldOrderService HeldOrders { get; }
        public SalesService Sales { get; }
        public PromotionService Promotions { get; }
        public ReportService Reports { get; }
        public ShiftService Shifts { get; }
        public VoidService Voids { get; }
        public SetupService Setup { get; }
    }
}
