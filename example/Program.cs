/*
 * Shows DataAbstractor turning Customer objects into CustomerDto objects. CustomerMapping declares
 * the rules that plain name matching does not cover. Main registers them through Initialise, then
 * converts one customer, converts a list, copies into an existing DTO, and compares shallow and
 * deep copies by whether Address is the same object. Print writes each DTO on one line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DataAbstractor.Example
{
    public class Address
    {
        public string Street { get; set; }
        public string City { get; set; }
    }

    public class Customer
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public Address Address { get; set; }
        public List<Address> PreviousAddresses { get; set; }
    }

    public class AddressDto
    {
        public string Street { get; set; }
        public string City { get; set; }
    }

    public class CustomerDto
    {
        public int Id { get; set; }
        public string FullName { get; set; }
        public AddressDto Address { get; set; }
        public List<AddressDto> PreviousAddresses { get; set; }
        public string Source { get; set; }
        public string Summary { get; set; }
    }

    /// <summary>
    /// Found and run by DataAbstractor.Initialise.
    /// </summary>
    public class CustomerMapping : IDataAbstractorMapping
    {
        /// <summary>
        /// Map takes the destination type first and the source second. FullName takes Name and
        /// Source gets the constant "example". Summary is skipped by the member copy and then set
        /// by Run from the source, so for Ada it reads "Ada in London". Run reads s.Address.City,
        /// so every customer mapped here needs a non-null Address.
        /// </summary>
        public void InitialiseMapping()
        {
            DataAbstractor.Map<CustomerDto, Customer>()
                          .From(d => d.FullName).To(s => s.Name)
                          .From(d => d.Address).To(s => s.Address)
                          .From(d => d.Source).Value("example")
                          .Ignore(d => d.Summary)
                          .Run((d, s) => d.Summary = string.Format(CultureInfo.InvariantCulture, "{0} in {1}", s.Name, s.Address.City));
        }
    }

    public static class Program
    {
        public static void Main()
        {
            // Must come before the conversions below so that CustomerMapping's rules are in place
            // when they run.
            DataAbstractor.Initialise();

            var customer = new Customer
            {
                Id = 1,
                Name = "Ada",
                Address = new Address { Street = "1 High Street", City = "London" },
                PreviousAddresses = new List<Address> { new Address { Street = "2 Low Road", City = "Leeds" } }
            };
            // The second customer has no Street and no PreviousAddresses, so its line shows an
            // empty street and empty brackets. Its Summary reads "Alan in Wilmslow".
            var customers = new List<Customer> { customer, new Customer { Id = 2, Name = "Alan", Address = new Address { City = "Wilmslow" } } };

            Print("To<CustomerDto>()", customer.To<CustomerDto>());
            foreach (CustomerDto dto in customers.To<List<CustomerDto>>())
            {
                Print("To<List<CustomerDto>>()", dto);
            }

            var existing = new CustomerDto { Id = 99, FullName = "old" };
            // The existing DTO is filled in place: Id 99 and FullName "old" become 1 and "Ada".
            Print("DeepCopyFrom", existing.DeepCopyFrom(customer));

            // The shallow copy keeps the source's Address object while the deep copy builds a new
            // one, so the line prints True then False.
            var shallow = new Customer().ShallowCopyFrom(customer);
            var deep = new Customer().DeepCopyFrom(customer);
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "ShallowCopyFrom shares Address: {0}; DeepCopyFrom shares Address: {1}",
                                            ReferenceEquals(shallow.Address, customer.Address), ReferenceEquals(deep.Address, customer.Address)));
        }

        /// <summary>
        /// Dereferences dto.Address, so every DTO passed in needs an Address.
        /// </summary>
        private static void Print(string label, CustomerDto dto)
        {
            var previous = dto.PreviousAddresses == null ? string.Empty : string.Join("; ", dto.PreviousAddresses.Select(a => a.Street + ", " + a.City));
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}: Id={1} FullName={2} Address={3}, {4} Previous=[{5}] Source={6} Summary={7}",
                                            label, dto.Id, dto.FullName, dto.Address.Street, dto.Address.City, previous, dto.Source, dto.Summary));
        }
    }
}
