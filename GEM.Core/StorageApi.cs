/*
 * Stores, reads and deletes contacts and their detail records by passing each call straight to a
 * GemDB instance, along with the caller's cancellation token. Contacts and GemContactData records
 * are held as separate item types, and a contact points to its detail record through BigAvatarId.
 */
using System;
using Gem.DB;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;

namespace Gem.Core
{
    public class StorageApi : IDisposable
    {
        GemDB gemDB;

        public StorageApi (GemDB gemDB)
        {
            this.gemDB = gemDB;
        }

        public void Dispose ()
        {
        }

        public async Task ClearAll ()
        {
            // Removes all data

            await gemDB.ClearTable<GemContact> (CancellationToken.None);
            // ClearAll passes CancellationToken.None, so it cannot be cancelled; the detail table
            // is cleared only after the contact table.
            await gemDB.ClearTable<GemContactData> (CancellationToken.None);
        }

        /// <summary>
        /// Only the contact table is cleared here, so detail records are left in place.
        /// </summary>
        public Task RemoveAllContacts (CancellationToken ct)
        {
            return gemDB.ClearTable<GemContact> (ct);
        }

        public async Task RemoveContacts (GemContact[] contacts, CancellationToken ct)
        {
            // Each contact is deleted on its own, and any exception, cancellation included, is
            // written to the console before the loop goes on, so this method does not throw for a
            // failed contact.
            foreach (var c in contacts) {
                try {
                    // The detail record is deleted first, keyed by BigAvatarId; if that delete
                    // throws, the contact itself is not deleted.
                    await gemDB.DeleteItem<GemContactData> (c.BigAvatarId, ct);
                    await gemDB.DeleteItem<GemContact> (c.ID, ct);
                } catch (Exception ex) {
                    Console.WriteLine (ex);
                }
            }
        }

        public Task<List<GemContact>> GetContacts (CancellationToken ct)
        {
            return gemDB.GetItems<GemContact> (ct);
        }

        public Task<GemContact[]> StoreContacts (GemContact[] contacts, CancellationToken ct)
        {
            return gemDB.SaveRangeItems<GemContact> (contacts, ct);
        }

        public Task<int> StoreContact (GemContact contact, CancellationToken ct)
        {
            return gemDB.SaveItem<GemContact> (contact, ct);
        }

        public Task<int> StoreContactDetail (GemContactData data, CancellationToken ct)
        {
            return gemDB.SaveItem (data, ct);
        }

        public Task<GemContactData> GetContactDetail (int id, CancellationToken ct)
        {
            return gemDB.GetItem<GemContactData> (id, ct);
        }
    }
}
