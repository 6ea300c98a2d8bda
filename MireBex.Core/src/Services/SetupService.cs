/*
 * Performs the one-time store setup: validates the request, saves store settings and an
 * administrator, then optionally seeds a small sample catalog. Seeding loads the embedded catalog,
 * picks up to SampleProductCount products round-robin across the store type's categories with
 * favorites first, and inserts every category plus the picked products and their opening-stock
 * logs in one transaction. Settings and the admin are saved before and outside that transaction,
 * so an exception while seeding leaves them saved.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using MireBex.Core.Data;
using MireBex.Core.Models;

namespace MireBex.Core.Services {
    /// <summary>Input for a first-time setup. The sample store types and languages
    /// are defined once, in <c>sample-catalog.json</c>.</summary>
    public class SetupRequest {
        public StoreSettings Store { get; set; } = new StoreSettings();
        public string AdminUsername { get; set; } = "admin";
        public string AdminPassword { get; set; }
        public string AdminDisplayName { get; set; }
        /// <summary><c>none</c> to leave the catalog empty, or a store type id.</summary>
        public string StoreType { get; set; } = "convenience";
        public string SampleLanguage { get; set; } = "en";
        /// <summary>
        /// Becomes the MinAge of the sample categories marked age-restricted; other categories get
        /// 0.
        /// </summary>
        public int AlcoholAge { get; set; } = 18;
    }

    public class SetupService {

        private readonly Database _db;
        private readonly SettingsService _settings;

        /// <summary>How many sample products, in total, a demo store is seeded with —
        /// enough for a demonstration, leaving room for the store's own catalog.</summary>
        public const int SampleProductCount = 5;


        public SetupService( Database db, SettingsService settings ) {
            _db = db;
            _settings = settings;
        }


        /// <summary>Configures the store for first use: store settings, the administrator,
        /// and optionally a sample catalog.</summary>
        public User Initialize( SetupRequest request ) {
            // Checked before anything is written, so a second setup attempt changes nothing.
            if ( _settings.IsInitialized )
                throw new BusinessException( "Error.AlreadyInitialized" );
            if ( request.Store.StoreName.IsBlank() )
                throw new BusinessException( "Error.NameRequired" );
            // A null password counts as length zero, so it fails the four-character minimum.
            if ( (request.AdminPassword ?? "").Length < 4 )
                throw new BusinessException( "Error.PasswordTooShort" );

            var admin = new User {
                Username = request.AdminUsername.Trim(),
                DisplayName = request.AdminDisplayName.NullIfBlank(),
                Role = UserRole.Admin,
                PasswordHash = PasswordHasher.Hash( request.AdminPassword )
            };

            _settings.SaveStore( request.Store );
            // A UserService is built here over the same Database, as this class holds no reference
            // to one.
            new UserService( _db ).Save( admin );

            // Any value other than "none", including an id that matches no store type, goes on to
            // SeedSampleCatalog.
            if ( request.StoreType != "none" )
                SeedSampleCatalog( request.StoreType, request.SampleLanguage,
                    request.AlcoholAge, admin );

            return admin;
        }


        /// <summary>Seeds categories and products from <c>sample-catalog.json</c>. Each category
        /// offers its favorites first, and a handful are picked in turn across the categories —
        /// deterministic, and enough to demonstrate a store without filling it.</summary>
        private void SeedSampleCatalog( string storeType, string language, int alcoholAge,
            User operatorUser ) {

            var catalog = SampleCatalog.Load();
            SampleCatalog.StoreType type = catalog.StoreTypes
                .FirstOrDefault( t => t.Id == storeType );
            // An unknown store type seeds nothing and raises no error.
            if ( type == null )
                return;

            // One queue per category, in category order, with favorites at the front;
            // OrderByDescending is a stable sort, so favorites and non-favorites each keep their
            // file order.
            var queues = type.Categories
                .Select( c => new Queue<SampleCatalog.SampleProduct>(
                    c.Products.OrderByDescending( p => p.Favorite ) ) )
                .ToList();

            // picked[i] matches queues[i] and type.Categories[i]; the insert loop relies on this
            // index match through sortOrder - 1.
            var picked = type.Categories
                .Select( _ => new List<SampleCatalog.SampleProduct>() ).ToList();

            // Stops when the quota is met or every queue is empty. Example: categories with 3, 1
            // and 0 products and a quota of 5 take A and B on the first pass (wanted 3), A on the
            // second (2), A on the third (1), then all queues are empty and four products are
            // picked.
            for ( int wanted = SampleProductCount; wanted > 0
                && queues.Any( q => q.Count > 0 ); ) {
                // Also stops mid-pass once the quota is reached, so earlier categories get the
                // extra products when the quota doesn't divide evenly, e.g. 5 over 3 categories
                // gives 2, 2 and 1.
                for ( int i = 0; i < queues.Count && wanted > 0; i++ ) {
                    if ( queues[i].Count > 0 ) {
                        picked[i].Add( queues[i].Dequeue() );
                        wanted -= 1;
                    }
                }
            }

            _db.InTransaction( ( cn, tx ) => {
                // Counts from 1, so picked[sortOrder - 1] is the current category's list.
                int sortOrder = 0;
                foreach ( SampleCatalog.SampleCategory cat in type.Categories ) {
                    // Every category of the store type is inserted, even those with no picked
                    // products.
                    var category = new Category {
                        Name = SampleCatalog.Text( cat.Names, language ),
                        Color = cat.Color,
                        SortOrder = ++sortOrder,
                        MinAge = cat.AgeRestricted ? alcoholAge : 0
                    };
                    Crud.Insert( cn, category, tx );

                    // Product numbers restart at 1 in each category.
                    int number = 0;
                    foreach ( SampleCatalog.SampleProduct p in picked[sortOrder - 1] ) {
                        number += 1;
                        // A product with no Track value is tracked.
                        bool track = p.Track ?? true;
                        var product = new Product {
                            Name = SampleCatalog.Text( p.Names, language ),
                            Price = p.Price,
                            CostPrice = Math.Round( p.Price * 0.6m, 2 ),
                            CategoryId = category.Id,
                            Code = $"{sortOrder:00}{number:000}",
                            Unit = p.SoldByWeight
                                ? "kg"
                                : SampleCatalog.Text( catalog.Units, language ),
                            Stock = track ? ( p.SoldByWeight ? 20m : 50m ) : 0m,
                            TrackInventory = track,
                            Favorite = p.Favorite,
                            SoldByWeight = p.SoldByWeight
                        };
                        Crud.Insert( cn, product, tx );
                        // Only products with opening stock get a log, recording the move from 0 to
                        // that stock as a purchase by the new admin.
                        if ( product.Stock > 0m )
                            Crud.Insert( cn, new InventoryLog {
                                ProductId = product.Id,
                                ProductName = product.Name,
                                Quantity = product.Stock,
                                PreviousStock = 0m,
                                CurrentStock = product.Stock,
                                Source = "purchase",
                                Notes = "Sample opening stock",
                                OperatorId = operatorUser?.Id,
                                OperatorName = operatorUser?.Name
                            }, tx );
                    }
                }
            } );

        }

    }

}
