/*
 * Static helpers for listing allocations and saving them in batches. GetAllocatableRooms builds
 * the candidate rooms from the in-memory product cache and flags those already reserved in the
 * range. GetAllocations reads a venue's stored allocations from SdAllocations, with names and
 * descriptions taken from GarletorProducts. It can limit the result to allocations that overlap a
 * date range. The save and remove helpers call Allocation.Save or Delete on each item and stop at
 * the first one that returns false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SBase;
using Newtonsoft.Json;
using BelraBex;
using Structs;
using TCPClient.SHDClasses;

namespace BelraBex
{
    public class AllocationsClass
    {
        /// <summary>
        /// One entry of the room list: a cached product plus whether it already has reservations in
        /// the requested range.
        /// </summary>
        public class AllocatableRoom
        {
            public int ProductID;
            public string Name;
            public string Description;
            public bool HasReservation;
        }

        public static List<AllocatableRoom> GetAllocatableRooms(DateTime pFromDate,DateTime pToDate,int pVenueID)
        {
            List<AllocatableRoom> rooms = new List<AllocatableRoom>();

            foreach (SdhProduct product in GarletorCache.Products)
            {
                // Only active products of the requested venue are considered. Among those, only
                // non-hidden products whose type counts as accommodation are kept.
                if(product.VenueID == pVenueID && product.IsActive)
                {
                    if (!product.IsHidden && GarletorCache.IsTypeAccommodation(product.ProductTypeID))
                    {
                        // The reservation count always goes through GarletorCache.ActiveVenue,
                        // using its arrival and departure times, whatever pVenueID names. A count
                        // above zero sets HasReservation.
                        var room = new AllocatableRoom()
                        {
                            ProductID = product.ProductID,
                            Name = product.Name,
                            Description = product.Description,
                            HasReservation = (GarletorCache.ActiveVenue.CountReservationsOnProduct(pFromDate, pToDate, GarletorCache.ActiveVenue.TimeArrive, GarletorCache.ActiveVenue.TimeDepart, product.ProductID) > 0)
                        };
                        rooms.Add(room);
                    }
                }
            }
            return rooms;
        }
        
        /// <summary>
        /// Passing DateTime.MinValue for both dates turns off the date filter in GetAllocations, so
        /// every allocation of the venue is returned.
        /// </summary>
        public static List<Allocation> GetAllAllocations(int pVenueID)
        {   
            return GetAllocations(DateTime.MinValue,DateTime.MinValue,pVenueID);
        }

        public static List<Allocation> GetAllocations(DateTime pFromDate,DateTime pToDate,int pVenueID)
        {
            string strSQL;
            List<Allocation> retList = new List<Allocation>();
            Allocation item;


            try
            {            
                // Name and Description come from correlated subqueries on GarletorProducts keyed
                // by ProductID. They read through Utils.SQLGetString when the product row is
                // missing. The venue ID is an int and is placed in the SQL text directly.
                strSQL = "SELECT AllocationID, ProductID, FromDate, ToDate," +
                         "(SELECT GarletorProducts.Name FROM GarletorProducts (NOLOCK) WHERE GarletorProducts.ProductID = SdAllocations.ProductID)," +
                         "(SELECT GarletorProducts.Description FROM GarletorProducts (NOLOCK) WHERE GarletorProducts.ProductID = SdAllocations.ProductID) " +
                         "FROM SdAllocations (NOLOCK) " +
                         "WHERE VenueID=" + pVenueID;


                // The filter applies only when both dates are set. Is an overlap test: a stored
                // allocation from 1 to 5 January matches a request for 5 to 10 January, because 5
                // >= 5 and 1 <= 10. ORDER BY ProductID is added only together with this filter.
                if (pFromDate != DateTime.MinValue && pToDate != DateTime.MinValue)
                {
                    strSQL += " AND ToDate>=@FromDate AND FromDate<=@ToDate " +
                              "ORDER BY ProductID" ;
                }

                using (SqlConnection conn = Utils.newConnection())
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand(strSQL, conn))
                    {
                        // Uses the same condition as the SQL text, so the parameters exist exactly
                        // when the query refers to them. Only the date part is sent, so any time
                        // of day in the arguments is dropped.
                        if (pFromDate != DateTime.MinValue && pToDate != DateTime.MinValue)
                        {    
                            cmd.Parameters.Add("@FromDate", SqlDbType.DateTime).Value = pFromDate.Date;
                            cmd.Parameters.Add("@ToDate", SqlDbType.DateTime).Value = pToDate.Date;
                        }
                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // VenueID comes from the argument because the query filters on it
                                // but does not select it. Column indexes follow the SELECT list: 0
                                // ID, 1 product, 2 and 3 dates, 4 and 5 name and description.
                                item = new Allocation()
                                {
                                    AllocationID = Utils.SQLGetId(dr, 0),
                                    ProductID = Utils.SQLGetId(dr, 1),
                                    FromDate = dr.GetDateTime(2),
                                    ToDate = dr.GetDateTime(3),
                                    Name = Utils.SQLGetString(dr, 4),
                                    Description = Utils.SQLGetString(dr, 5),                                
                                    VenueID = pVenueID
                                };
                               retList.Add(item);
                            }
                        }
                    }
                }

                
            }
            catch(Exception ex)
            {
                // Unlike Allocation, nothing is logged here. The error only reaches the caller
                // wrapped.
                throw new Exception("Error loading allocations", ex);   
            }

            return retList;
        }

        /// <summary>
        /// Runs with no transaction: allocations saved before a false result stay saved, and an
        /// exception from Save propagates as is. An empty list returns true.
        /// </summary>
        public static bool SaveAllocations(List<Allocation> pAllocations,int pActiveUserID)
        {
            foreach(Allocation allocation in pAllocations)
            {
               if (!allocation.Save(pActiveUserID)) return false;
            }
            return true;
        }

        /// <summary>
        /// Follows the same rules as SaveAllocations: it stops at the first Delete that returns
        /// false, deletions already done remain, and an empty list returns true.
        /// </summary>
        public static bool RemoveAllocations(List<Allocation> pAllocations,int pActiveUserID)
        {
            foreach (Allocation allocation in pAllocations)
            {
                if (!allocation.Delete(pActiveUserID)) return false;
            }
            return true;
        }
        
    }
}
