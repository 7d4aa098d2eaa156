/*
 * Keeps the sticker pack list in memory, backed by the cache and refreshed from the REST service.
 * Initialize starts from an empty AllStickersPacks and replaces it with the cached copy when one
 * exists. When online, it then asks the server and writes a successful answer back to the cache.
 */
using System.Collections.Generic;
using Gem.Rest;

namespace Gem.Core
{
	public class StickerUtils
	{

		private readonly CacheUtils _cacheUtils;
		private readonly RestUtils _restUtils;

		public AllStickersPacks			stickersData;

		public StickerUtils (CacheUtils cacheUtils, RestUtils restUtils)
		{
			_cacheUtils			= cacheUtils;
			_restUtils			= restUtils;
		}

		public void Initialize ()
		{
		    // Starting from a non-null object lets UpdateData assign stickersPacks even when there
		    // is no cached copy.
		    stickersData = new AllStickersPacks();

			this.LoadData ();
			if (_cacheUtils.IsOnline) {
				this.UpdateData ();
			}
		}

		public List<StickersPacks> StaticStickers
		{
			get
			{
				// Never returns null; without data it gives a new empty list.
				if ((stickersData != null) && (stickersData.stickersPacks != null))
				{
					return stickersData.stickersPacks;
				}
				return new List<StickersPacks>();
			}
		}

		public void LoadData ()
		{
			var data = _cacheUtils.StickerPacks;

			if (data != null) {
				stickersData = data;
			}
		}

		public void SaveData (AllStickersPacks newData)
		{
			_cacheUtils.StickerPacks		= newData;
		}

		public void UpdateData ()
		{
			var data = _restUtils.GetAllStickersPacks (_cacheUtils.Token);
			// All four checks must pass. A failed or empty answer leaves the current packs and the
			// cache unchanged.
			if ((data != null) 
                && data.isSuccess 
                && (data.data != null) 
                && (data.data.stickersPacks != null)) 
			{
				// Only the pack list is replaced on the current object; then the whole object is
				// saved to the cache.
				this.stickersData.stickersPacks = data.data.stickersPacks;
				this.SaveData (this.stickersData);
			}
		}

	}
}
